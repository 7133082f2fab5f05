/*
 * Checks the plugin's pure logic directly, with no host: flight energy and its saves, which saved
 * keys are read first, the flight maths (pitch, landing, speed targets, speed steps, swept speed),
 * the input edge detectors, and a periodic gate.
 */
using System;
using System.Collections.Generic;
using BIRDUP.Core;
using Xunit;

// The game state that the stand-ins keep is global, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace BIRDUP.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Text that is not a finite number falls back to a full 100; finite values are clamped
        /// into 0..100.
        /// </summary>
        [Theory]
        [InlineData("42.5", 42.5)]
        [InlineData("feathers", 100)]
        [InlineData("NaN", 100)]
        [InlineData("Infinity", 100)]
        [InlineData("250", 100)]
        [InlineData("-5", 0)]
        public void EnergyRestoresSavedValueIgnoringCorruptAndClampingRange(string saved, double expected) =>
            Assert.Equal(expected, new FlightEnergy(saved).Value);

        [Fact]
        public void EnergyDrainsFasterSprintingRechargesAndClamps()
        {
            var energy = new FlightEnergy();
            // Flying for 1.5 s costs 10, so a full 100 lasts 15 s. With the second flag set the
            // drain is 1.15 times that.
            energy.Step(1.5, true, false);
            Assert.Equal(90, energy.Value, 9);
            energy.Step(1, true, true);
            Assert.Equal(90 - 100 / 15.0 * 1.15, energy.Value, 9);
            // With the first flag false the value rises by 5 over 3 s, even with the second flag
            // set.
            energy.Step(3, false, true);
            Assert.Equal(90 - 100 / 15.0 * 1.15 + 5, energy.Value, 9);
            energy.Step(1000, false, false);
            Assert.Equal(100, energy.Value);
            energy.Step(1000, true, false);
            Assert.Equal(0, energy.Value);
        }

        [Fact]
        public void EnergySnapsResiduesAndIgnoresBrokenFrameTimes()
        {
            // A tiny step snaps values within 1e-5 of either end to exactly 0 or 100.
            var low = new FlightEnergy("0.000005");
            low.Step(1e-9, true, false);
            Assert.Equal(0.0, low.Value);
            var high = new FlightEnergy("99.999995");
            high.Step(1e-9, false, false);
            Assert.Equal(100.0, high.Value);
            var energy = new FlightEnergy("50");
            // Zero, negative, NaN and infinite frame times all leave the value unchanged.
            foreach (var dt in new[] { 0, -1, double.NaN, double.PositiveInfinity }) energy.Step(dt, false, false);
            Assert.Equal(50, energy.Value);
        }

        [Fact]
        public void EnergySaveRoundTripsExactly()
        {
            var energy = new FlightEnergy();
            // A third of a second of sprinting gives a value that does not terminate, so the round
            // trip proves that Save keeps every digit.
            energy.Step(1 / 3.0, true, true);
            Assert.Equal(energy.Value, new FlightEnergy(energy.Save()).Value);
        }

        [Fact]
        public void SavesAreReadNewestKeyFirst()
        {
            // BIRDUP keys win over HearthBird, which wins over HearthSort. With no key saved the
            // result is null, and binding keys follow the same order.
            var data = new Dictionary<string, string> { ["HearthSort.flightEnergy"] = "1" };
            Assert.Equal("1", FlightEnergy.ReadSave(data));
            data["HearthBird.flightEnergy"] = "2";
            Assert.Equal("2", FlightEnergy.ReadSave(data));
            data["BIRDUP.flightEnergy"] = "3";
            Assert.Equal("3", FlightEnergy.ReadSave(data));
            Assert.Null(FlightEnergy.ReadSave(new Dictionary<string, string>()));
            var keys = new HashSet<string> { "kbmBinding_HearthBirdToggle" };
            Assert.Equal("kbmBinding_HearthBirdToggle", DataMigration.SelectBindingSaveKey(keys.Contains));
            keys.Add("kbmBinding_BIRDUPToggle");
            Assert.Equal("kbmBinding_BIRDUPToggle", DataMigration.SelectBindingSaveKey(keys.Contains));
            Assert.Null(DataMigration.SelectBindingSaveKey(_ => false));
        }

        [Fact]
        public void PitchIsHeldToAboutFortyDegrees()
        {
            // asin(.64) is about 39.8 degrees, the limit in either direction. Inputs inside ±.64
            // pass through, so .3 gives asin(.3).
            Assert.Equal(Math.Asin(.64), BirdFlight.Pitch(1), 5);
            Assert.Equal(-Math.Asin(.64), BirdFlight.Pitch(-1), 5);
            Assert.Equal(Math.Asin(.3), BirdFlight.Pitch(.3f), 5);
        }

        /// <summary>
        /// Landing needs at least 0.5 s in the air and contact. A heading of .1 is enough on its
        /// own, while .2 also needs the last flag.
        /// </summary>
        [Theory]
        [InlineData(.4f, true, -1f, true, false)]
        [InlineData(.5f, false, -1f, true, false)]
        [InlineData(.5f, true, .2f, false, false)]
        [InlineData(.5f, true, .2f, true, true)]
        [InlineData(.5f, true, .1f, false, true)]
        public void LandingNeedsContactAfterTheLockout(float airborne, bool contact, float heading, bool landing, bool expected) =>
            Assert.Equal(expected, BirdFlight.CanLand(airborne, contact, heading, landing));

        /// <summary>
        /// Level flight targets 12 and NaN counts as level. A heading of .64 slows this to 9 and -1
        /// raises it to 15. Sprinting gives 18 when level and 22 at -.64.
        /// </summary>
        [Theory]
        [InlineData(.64f, false, 9f)]
        [InlineData(-1f, false, 15f)]
        [InlineData(0f, true, 18f)]
        [InlineData(-.64f, true, 22f)]
        [InlineData(float.NaN, false, 12f)]
        public void TargetSpeedFollowsPitchAndSprint(float heading, bool sprint, float expected) =>
            Assert.Equal(expected, BirdFlight.TargetSpeed(heading, sprint), 4);

        [Fact]
        public void SpeedStepsTowardTargetWithoutPassingIt()
        {
            // From 0 the speed rises by 1 in 0.1 s, and from 15 it falls by 0.4. From 11.9 it
            // stops at the target of 12. An overspeed of 30 is cut to 22 even when no time passes,
            // and NaN gives 0.
            Assert.Equal(1f, BirdFlight.StepSpeed(0, 0, false, .1f), 4);
            Assert.Equal(14.6f, BirdFlight.StepSpeed(15, 0, false, .1f), 4);
            Assert.Equal(12f, BirdFlight.StepSpeed(11.9f, 0, false, .1f), 4);
            Assert.Equal(22f, BirdFlight.StepSpeed(30, 0, false, 0));
            Assert.Equal(0f, BirdFlight.StepSpeed(float.NaN, 0, false, float.NaN));
        }

        [Fact]
        public void SweptSpeedStopsShortOfObstacles()
        {
            // With no hit the speed is kept. A hit at 1.04 m over 0.1 s allows 1.0 m, which is 10
            // m/s, so a .04 m margin is kept. Hits closer than that, a NaN distance, or no time at
            // all give 0.
            Assert.Equal(15f, BirdFlight.SweptSpeed(15, .1f, null));
            Assert.Equal(10f, BirdFlight.SweptSpeed(15, .1f, 1.04f), 4);
            Assert.Equal(0f, BirdFlight.SweptSpeed(15, .1f, .02f));
            Assert.Equal(0f, BirdFlight.SweptSpeed(15, .1f, float.NaN));
            Assert.Equal(0f, BirdFlight.SweptSpeed(15, 0, null));
        }

        [Fact]
        public void SprintHoldsTogglesAndDropsOnBlockOrModeChange()
        {
            // In hold mode the result follows the key. In toggle mode each press flips it. A key
            // held through a block, or held while the mode changes, turns sprint off and does not
            // count again until it is released.
            var sprint = new BirdSprint();
            Assert.True(sprint.Update(true, false, true));
            Assert.False(sprint.Update(false, false, true));
            Assert.True(sprint.Update(true, true, true));
            Assert.True(sprint.Update(false, true, true));
            Assert.False(sprint.Update(true, true, true));
            // A key held through a block does not toggle when input returns.
            Assert.False(sprint.Update(true, true, false));
            Assert.False(sprint.Update(true, true, true));
            // Held in hold mode, then the mode changes to toggle while still held.
            Assert.True(sprint.Update(true, false, true));
            Assert.False(sprint.Update(true, true, true));
        }

        [Fact]
        public void ArmedJumpIgnoresTheHeldConfirmationAndKeyboardCountsOnPress()
        {
            var jump = new BirdJump();
            jump.Arm(true);
            // After arming, the held second and third flags are ignored until both are released;
            // pressing them again counts. The first flag counts only on its press, and a false
            // last flag blocks any jump.
            Assert.False(jump.Update(false, true, true, true));
            Assert.False(jump.Update(false, false, false, true));
            Assert.True(jump.Update(false, true, true, true));
            Assert.True(jump.Update(true, false, false, true));
            Assert.False(jump.Update(true, false, false, true));
            Assert.False(jump.Update(false, false, true, false));
        }

        [Fact]
        public void TogglePressCountsOnceAndNotWhenHeldThroughABlock()
        {
            var toggle = new BirdToggleInput();
            // A press while input is blocked is ignored, and stays ignored while it is held. Only
            // a fresh press with input allowed counts, and it counts once.
            Assert.False(toggle.Update(true, false));
            Assert.False(toggle.Update(true, true));
            Assert.False(toggle.Update(false, true));
            Assert.True(toggle.Update(true, true));
            Assert.False(toggle.Update(true, true));
        }

        [Fact]
        public void PeriodicWorkRunsOncePerIntervalFromNow()
        {
            var work = new PeriodicWork();
            // The gate runs at 0, refuses at 0.4, and runs at 10. The next interval is measured
            // from 10, with no catch-up, so 10.2 is refused.
            Assert.True(work.TryRun(0, .5f));
            Assert.False(work.TryRun(.4f, .5f));
            Assert.True(work.TryRun(10, .5f));
            Assert.False(work.TryRun(10.2f, .5f));
        }
    }
}
