using System;

namespace MelraBex.Example;

/// <summary>Loads MelraBex in the host and runs the commands read from standard input, one a line.</summary>
internal static class Program
{
    private static void Main()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        var session = Session.Start();
        for (string line; (line = Console.ReadLine()) != null;)
            Console.Write(session.Execute(line));
    }
}
