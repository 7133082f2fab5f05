using System;
using System.Collections.Generic;
using System.Globalization;

namespace BIRDUP.Core
{
    /// <summary>Compatibility facts for data that predates the BIRDUP name.</summary>
    public static class DataMigration
    {
        /// <summary>The abandoned Hearth Bird plugin GUID that saved energy under its old keys.</summary>
        public const string PreviousPluginGuid = "lormelor.hearthbird";

        /// <summary>Old player-profile key, preserved so energy survives the rename.</summary>
        public const string PreviousEnergyKey = "HearthBird.flightEnergy";

        /// <summary>Binding persistence key used by the previous Hearth Bird release.</summary>
        public const string PreviousBindingSaveKey = "kbmBinding_HearthBirdToggle";

        /// <summary>Custom input action name for the toggle binding.</summary>
        public const string ToggleAction = "BIRDUPToggle";

        /// <summary>Jotunn's registration persistence key for the custom toggle binding.</summary>
        public const string BindingSaveKey = "kbmBinding_BIRDUPToggle";

        /// <summary>Selects the current binding first, then the name used by the previous Hearth Bird release.</summary>
        public static string SelectBindingSaveKey(Func<string, bool> contains)
            => contains(BindingSaveKey) ? BindingSaveKey
                : contains(PreviousBindingSaveKey) ? PreviousBindingSaveKey : null;
    }

    /// <summary>Flight fuel: 15 seconds of sustained flight from full, with recharge and serialisation.</summary>
    public sealed class FlightEnergy
    {
        /// <summary>Player-profile key binding the energy to this player and character.</summary>
        public const string SaveKey = "BIRDUP.flightEnergy";

        /// <summary>Key written by an earlier release.</summary>
        public const string LegacySaveKey = "HearthSort.flightEnergy";

        /// <summary>Energy cannot fall below zero and cannot exceed this ceiling.</summary>
        public const double Maximum = 100.0;

        /// <summary>Depletion rate: full energy lasts 15 seconds of continuous flight.</summary>
        public const double Drain = Maximum / 15.0;

        /// <summary>Recovery rate while not flying: full energy returns in 60 seconds.</summary>
        public const double Recharge = Maximum / 60.0;

        /// <summary>Multiplier applied while sprinting, burning through the reserve faster.</summary>
        public const double SprintDrainMultiplier = 1.15;

        /// <summary>Returns the new key, with previous-release fallback before the first corrected save.</summary>
        public static string ReadSave(IDictionary<string, string> data)
            => data.TryGetValue(SaveKey, out var saved) ? saved
                : data.TryGetValue(DataMigration.PreviousEnergyKey, out saved) ? saved
                    : data.TryGetValue(LegacySaveKey, out saved) ? saved
                        : null;

        /// <summary>Current stored flight energy, always clamped to [0, Maximum].</summary>
        public double Value { get; private set; } = Maximum;

        /// <summary>Restores energy from its invariant-culture round-trip form, ignoring corrupt data.</summary>
        public FlightEnergy(string saved = null)
        {
            // A null, unparsable, NaN or infinite value keeps the full default; an out-of-range
            // number such as 250 or -5 is clamped to 100 or 0.
            if (double.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out var restored)
                && !double.IsNaN(restored) && !double.IsInfinity(restored))
                Value = Math.Max(0.0, Math.Min(Maximum, restored));
        }

        /// <summary>Advances the energy over one frame: draining while flying, recharging otherwise.</summary>
        public void Step(double dt, bool flying, bool sprinting)
        {
            // Zero, negative, NaN or infinite frame times leave energy unchanged, so a paused or
            // broken clock can never refill or wipe the reserve in one step.
            if (dt <= 0.0 || double.IsNaN(dt) || double.IsInfinity(dt))
                return;
            // Sprinting at full energy burns 100 / 15 * 1.15 ≈ 7.67 per second, about 13 seconds
            // to empty; recharge adds 100 / 60 ≈ 1.67 per second, with the sum clamped to [0,
            // Maximum].
            Value = Math.Max(0.0, Math.Min(Maximum, Value + dt * (flying
                ? -Drain * (sprinting ? SprintDrainMultiplier : 1.0) : Recharge)));
            // Snaps tiny residues to exactly zero, so an empty tank compares equal to 0.0 and does
            // not keep a drain-induced sliver.
            if (Value < 0.00001) Value = 0.0;
            // Snaps values within 0.00001 of the ceiling to exactly Maximum, so accumulated float
            // error still reads as full.
            if (Maximum - Value < 0.00001) Value = Maximum;
        }

        /// <summary>Invariant-culture round-trip representation for the player's profile save.</summary>
        public string Save() => Value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>Frame-rate-independent periodic gate used for low-frequency maintenance work.</summary>
    internal struct PeriodicWork
    {
        private float next;

        /// <summary>True at most once per interval; the caller performs that frame's low-frequency update.</summary>
        internal bool TryRun(float now, float interval)
        {
            // With next at its default of zero, the first call at any non-negative time runs
            // immediately.
            if (now < next)
                return false;
            // Scheduling from now rather than next + interval means a long stall yields one run,
            // not a burst of catch-up runs.
            next = now + interval;
            return true;
        }
    }
}
