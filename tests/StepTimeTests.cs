/*
 * Tests the TackTime collector's step timing through its static entry points. Each test starts the
 * collector with a StepFlow workflow under its own sequence name, snaps steps in order, and checks
 * the latest interval per step, the per-position cycle tables and their traces. TackTime.Data is
 * shared static state, so each test restarts the collector first and puts back any switch it
 * changes.
 */
using Garretor.Dispenser.TackTimes.Collector;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Garretor.Dispenser.TackTimes.Tests
{
    public enum StepFlow
    {
        Load,
        Dispense,
        Unload,
        Purge,
    }

    public class StepTimeTests
    {
        /// <summary>
        /// Snaps the steps and gives each step's interval since the step before, rounded as the
        /// collector keeps it.
        /// </summary>
        private static double[] Snap(string sequence, params StepFlow[] steps)
        {
            var times = Collector.Snap(sequence, steps);
            // The first element is always 0 because index 0 is compared with itself; for example,
            // times at 0 s, 1.234 s and 3.5 s give [0, 1.23, 2.27].
            return times.Select((t, i) => Math.Round((t - times[Math.Max(i - 1, 0)]).TotalSeconds, 2)).ToArray();
        }

        [Fact]
        public void Step_times_give_the_latest_interval_each_step_and_sums_by_position()
        {
            TackTime.Start(Collector.FreeSql, header => header.WorkFlow<StepFlow>("T").Register()).Wait();
            var t = Snap("T", StepFlow.Load, StepFlow.Dispense, StepFlow.Unload, StepFlow.Load, StepFlow.Dispense, StepFlow.Unload);

            Assert.Equal(t[3], TackTime.Data.TT(StepFlow.Load, "T"));
            Assert.Equal(t[5], TackTime.Data.TT(StepFlow.Unload, "T"));
            // Purge is never snapped, so the collector reports -1 for it.
            Assert.Equal(-1, TackTime.Data.TT(StepFlow.Purge, "T"));
            // CT keys are the enum type name followed by the sequence name, and each position
            // holds only the second cycle's interval.
            Assert.Equal(new[] { new KeyValuePair<int, double>(0, t[3]), new KeyValuePair<int, double>(1, t[4]), new KeyValuePair<int, double>(2, t[5]) },
                TackTime.Data.CT()["StepFlowT"]);
            var trace = TackTime.Data.TT_Trace()["StepFlowT"];
            Assert.Equal(new[] { 0, 1, 2 }, trace.Select(s => s.Key));
            // Each position's trace lists intervals newest first, so the second cycle's t[3] comes
            // before the first cycle's t[0].
            Assert.Equal(new[] { t[3], t[0] }, trace[0].Value);
            Assert.Equal(new[] { t[4], t[1] }, trace[1].Value);
            var sums = TackTime.Data.CT_Trace()["StepFlowT"];
            // The sum trace has 20 slots with the newest cycle sum first and unused slots at zero;
            // sums are compared to 9 decimal places.
            Assert.Equal(20, sums.Length);
            Assert.Equal(t[3] + t[4] + t[5], sums[0], 9);
            Assert.Equal(t[0] + t[1] + t[2], sums[1], 9);
            Assert.All(sums.Skip(2), s => Assert.Equal(0, s));
        }

        [Fact]
        public void Trace_keeps_the_latest_20_intervals_a_step()
        {
            TackTime.Start(Collector.FreeSql, header => header.WorkFlow<StepFlow>("Many").Register()).Wait();
            // 21 cycles are one more than the 20-entry trace holds, so the oldest interval of each
            // step has to be dropped.
            for (int cycle = 0; cycle < 21; cycle++)
            {
                TackTime.Row(StepFlow.Load).WorkFlowSeq("Many").Snap();
                TackTime.Row(StepFlow.Dispense).WorkFlowSeq("Many").Snap();
            }

            Assert.All(TackTime.Data.TT_Trace()["StepFlowMany"], s => Assert.Equal(20, s.Value.Length));
            // Only Load and Dispense were snapped, so just two positions appear.
            Assert.Equal(2, TackTime.Data.CT()["StepFlowMany"].Count);

            // After a restart a step's trace starts anew in the shared block.
            TackTime.Start(Collector.FreeSql, header => header.WorkFlow<StepFlow>("Many").Register()).Wait();
            Snap("Many", StepFlow.Load, StepFlow.Dispense);
            Assert.All(TackTime.Data.TT_Trace()["StepFlowMany"], s => Assert.Single(s.Value));
        }

        [Fact]
        public void Disabled_step_times_stay_as_they_were_and_the_switch_is_written()
        {
            TackTime.Start(Collector.FreeSql, header => header.WorkFlow<StepFlow>("Off").Register()).Wait();
            var t = Snap("Off", StepFlow.Load, StepFlow.Dispense);

            // The switch is turned off before the restart so that the restart reads it back and
            // the second Snap runs while disabled.
            TackTime.Data.Enabled = false;
            try
            {
                // A restart reads the switch back.
                TackTime.Start(Collector.FreeSql, header => header.WorkFlow<StepFlow>("Off").Register()).Wait();
                Snap("Off", StepFlow.Load, StepFlow.Dispense);

                Assert.Equal(t[1], TackTime.Data.TT(StepFlow.Dispense, "Off"));
                // Load was the first step of the earlier run, so its recorded interval was zero,
                // and it stays zero.
                Assert.Equal(0, TackTime.Data.TT(StepFlow.Load, "Off"));
                // Carriage returns are removed so the check holds whatever line endings the ini
                // file was written with.
                Assert.Contains("[Property]\nEnable=False", File.ReadAllText(Path.Combine(Collector.LogFolder, "TackTime.ini")).Replace("\r", ""));
                Assert.False(TackTime.Data.Enabled);
            }
            finally
            {
                // Restores the shared switch so later tests run enabled.
                TackTime.Data.Enabled = true;
            }
        }
    }
}
