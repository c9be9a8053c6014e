/*
 * Checks workflow registration. Registering an enum under a sequence fills TackTimeDescriptions,
 * keyed by enum name plus sequence, with each action ID's name. It also fills TackTimeLanuages per
 * language with names and descriptions, and stores one TackTimeDecs row per step in the
 * background. Registering again replaces those rows. Refresh rebuilds the descriptions from the
 * shared block after they are cleared in process.
 */
using Garretor.Dispenser.TackTimes.Collector;
using Garretor.Dispenser.TackTimes.Entities;
using System.ComponentModel;
using System.Linq;
using Xunit;

namespace Garretor.Dispenser.TackTimes.Tests
{
    [WorkFlow("en", "Glue")]
    [WorkFlow("zh_cn", "点胶")]
    public enum RegisterFlow
    {
        /// <summary>
        /// The en attribute sets this step's English name and description. The Description text is
        /// read as the zh_ww description.
        /// </summary>
        [Motion("en", "Load in", "The board comes in")]
        [Description("上料")]
        Load,
        /// <summary>
        /// Has no attributes, so its names fall back to the member name with an empty description.
        /// </summary>
        Dispense,
    }

    public enum RefreshFlow
    {
        Load,
        Dispense,
    }

    public enum AliasFlow
    {
        Load,
        Dispense,
        /// <summary>
        /// Glue has the same value as Dispense, and the test expects only the keys 0 and 1.
        /// </summary>
        Glue = Dispense,
    }

    public static class OldVersion
    {
        /// <summary>
        /// Nested in another class but with the same enum name, so its workflow is also
        /// "ShrinkFlow", here with three steps.
        /// </summary>
        public enum ShrinkFlow
        {
            Load,
            Dispense,
            Unload,
        }
    }

    /// <summary>
    /// The same workflow with fewer steps, as a later version of the program has it.
    /// </summary>
    public enum ShrinkFlow
    {
        /// <summary>
        /// Registered after the three-step version, and Refresh gives back only this Load.
        /// </summary>
        Load,
    }

    public class RegisterTests
    {
        private static TackTimeDecs[] Rows(string workflow)
        {
            return Collector.FreeSql.Select<TackTimeDecs>().Where(d => d.WorkFlow == workflow).ToList().OrderBy(d => d.Id).ToArray();
        }

        [Fact]
        public void Register_fills_steps_languages_and_rows_and_replaces_them_again()
        {
            TackTime.Start(Collector.FreeSql, header => header.WorkFlow<RegisterFlow>("A").Register()).Wait();

            Assert.Equal(new[] { "Load", "Dispense" }, TackTimeHeader.TackTimeDescriptions["RegisterFlowA"].OrderBy(s => s.Key).Select(s => s.Value));
            // A workflow's entry carries its name and an empty description.
            Assert.Equal(("Glue", ""), TackTimeHeader.TackTimeLanuages["en"]["RegisterFlowA"]);
            Assert.Equal(("点胶", ""), TackTimeHeader.TackTimeLanuages["zh_cn"]["RegisterFlowA"]);
            Assert.Equal(("Load in", "The board comes in"), TackTimeHeader.TackTimeLanuages["en"]["RegisterFlowA-0"]);
            // The zh_ww entries take the member name plus the Description attribute's text, or ""
            // when there is none.
            Assert.Equal(("Load", "上料"), TackTimeHeader.TackTimeLanuages["zh_ww"]["RegisterFlowA-0"]);
            Assert.Equal(("Dispense", ""), TackTimeHeader.TackTimeLanuages["zh_ww"]["RegisterFlowA-1"]);

            Collector.Eventually(() => Rows("RegisterFlowA").Length == 2);
            var first = Rows("RegisterFlowA");
            Assert.Equal(new[] { "Load", "Dispense" }, first.Select(d => d.ActionName));
            Assert.Equal(new[] { "上料", "" }, first.Select(d => d.Description));

            TackTime.Start(Collector.FreeSql, header => header.WorkFlow<RegisterFlow>("A").Register()).Wait();
            // Every new row's Id is above the last old one, so the earlier rows were replaced, not
            // kept.
            Collector.Eventually(() => Rows("RegisterFlowA").All(d => d.Id > first.Last().Id) && Rows("RegisterFlowA").Length > 0);
            Assert.Equal(new[] { 0, 1 }, Rows("RegisterFlowA").Select(d => d.ActionID));
        }

        [Fact]
        public void Refresh_brings_back_workflows_from_the_shared_block()
        {
            TackTime.Start(Collector.FreeSql, header => header.WorkFlow<RefreshFlow>().WorkFlow<AliasFlow>().WorkFlow<OldVersion.ShrinkFlow>().Register()).Wait();
            TackTime.Start(Collector.FreeSql, header => header.WorkFlow<ShrinkFlow>().Register()).Wait();
            // Clearing the in-process dictionary leaves Refresh as the only way to restore the
            // entries.
            TackTimeHeader.TackTimeDescriptions.Clear();

            TackTimeHeader.Refresh();

            Assert.Equal(new[] { "Load", "Dispense" }, TackTimeHeader.TackTimeDescriptions["RefreshFlow"].OrderBy(s => s.Key).Select(s => s.Value));
            Assert.Equal(new[] { 0, 1 }, TackTimeHeader.TackTimeDescriptions["AliasFlow"].Keys.OrderBy(k => k));
            // Only the later, one-step registration of ShrinkFlow is restored.
            Assert.Equal(new[] { "Load" }, TackTimeHeader.TackTimeDescriptions["ShrinkFlow"].Values);
        }
    }
}
