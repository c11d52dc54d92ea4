using System.Diagnostics;
using System.IO;
using System.Linq;
using MelraBex.Example;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelraBex.Tests;

/// <summary>Drives the example host: one plug-in a process, settings back at their defaults for each test.</summary>
internal static class Host
{
    internal static Session Session => Session.Start();

    /// <summary>Runs commands after putting every setting back to its default.</summary>
    internal static string Run(params string[] lines)
    {
        var session = Session;
        Engine.Errors.Clear();
        foreach (var option in ModSettingsManager.GetOptions(Plugin.Id)) option.ConfigEntry.BoxedValue = option.ConfigEntry.DefaultValue;
        return string.Concat(lines.Select(session.Execute));
    }

    /// <summary>Runs more commands in the same run.</summary>
    internal static string Then(params string[] lines) => string.Concat(lines.Select(Session.Execute));

    internal static CharacterMaster Master(string name) => Session[name].GetComponent<CharacterMaster>();
    internal static CharacterBody Body(string name) => Master(name).GetBody();
    internal static T Get<T>(string name) => Session[name].GetComponent<T>();
    internal static int Count(Inventory inventory, string item) => inventory.GetItemCountPermanent(ItemCatalog.FindItemIndex(item));
    internal static int Pool(string item) => Count(SharedInventory.Pool, item);
    internal static int Held(string who, string item) => Count(Master(who).inventory, item);

    /// <summary>Starts the example in a folder of its own, as a user would, and returns what it printed.</summary>
    internal static string Start(string folder, params string[] lines)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "MelraBex.Example.dll"))
        {
            WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using var process = Process.Start(start);
        foreach (var line in lines) process.StandardInput.WriteLine(line);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    internal static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "melrabex-" + Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        return folder;
    }
}
