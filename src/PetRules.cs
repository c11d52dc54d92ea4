/*
 * Small helpers for pet state: a state from flags, slot and limit checks, a persistent identity, a
 * one-at-a-time operation gate, and a clock that measures one life.
 */
using System;
using System.Linq;

namespace MelraBex
{
    internal enum PetState { Retired, Alive, Reviving, WithoutBody }

    internal static class PetRules
    {
        internal static PetState State(bool retired, bool alive, bool reviving) =>
            retired ? PetState.Retired : alive ? PetState.Alive : reviving ? PetState.Reviving : PetState.WithoutBody;
        internal static bool OccupiesSlot(PetState state) => state == PetState.Alive || state == PetState.Reviving;
        internal static bool HasRoom(int limit, int occupied, int unlimitedValue) =>
            limit == unlimitedValue || occupied < limit;
        /// <summary>
        /// A new id is 32 hex digits with no hyphens. A saved id is always kept.
        /// </summary>
        internal static string Identity(string saved) => string.IsNullOrEmpty(saved) ? Guid.NewGuid().ToString("N") : saved;
    }

    internal sealed class OperationGate
    {
        internal bool Pending { get; private set; }
        internal bool TryBegin() { if (Pending) return false; Pending = true; return true; }
        /// <summary>
        /// Each method returns true only when it actually changes Pending, so a duplicate begin or
        /// finish can be detected.
        /// </summary>
        internal bool Finish() { if (!Pending) return false; Pending = false; return true; }
    }

    internal sealed class LifeClock
    {
        private double? started;
        internal double SetAlive(bool alive, double now)
        {
            // A repeated alive call keeps the first start time.
            if (alive) { started ??= now; return 0; }
            double elapsed = Elapsed(now); started = null; return elapsed;
        }
        /// <summary>
        /// Clamped to 0 if the clock goes backward, for example after the stopwatch is reset.
        /// </summary>
        internal double Elapsed(double now) => started.HasValue ? Math.Max(0, now - started.Value) : 0;
    }
}
