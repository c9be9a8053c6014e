/*
 * Checks Snap. It raises OnTackTimeRecord with the workflow name and step name, and stores the
 * record in the background with its Information as JSON. A step snapped again right after itself
 * is not recorded. When the database cannot be opened, OnTackTimeError is raised, and the step is
 * still stored once the database is reachable.
 */
using FreeSql;
using Garretor.Dispenser.TackTimes.Collector;
using Garretor.Dispenser.TackTimes.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Garretor.Dispenser.TackTimes.Tests
{
    public enum SnapFlow
    {
        Load,
        Dispense,
    }

    public enum LateFlow
    {
        Load,
        Dispense,
    }

    public class GlueInfo
    {
        public double Weight { get; set; }
    }

    public class SnapTests
    {
        [Fact]
        public void Snap_names_and_stores_the_step_and_drops_a_repeat()
        {
            var steps = new List<string>();
            Action<TackTimeRecord, string> onRecord = (record, step) => steps.Add($"{record.WorkFlow} {step}");
            TackTime.Start(Collector.FreeSql, header => header.WorkFlow<SnapFlow>("1").Register()).Wait();
            TackTime.OnTackTimeRecord += onRecord;
            try
            {
                TackTime.Row(SnapFlow.Load).WorkFlowSeq("1").Information(new GlueInfo { Weight = 1.5 }).Snap();
                // The same step again on the same workflow is dropped, so no record or event
                // follows.
                TackTime.Row(SnapFlow.Load).WorkFlowSeq("1").Snap();
                TackTime.Row(SnapFlow.Dispense).WorkFlowSeq("1").Snap();
            }
            finally
            {
                TackTime.OnTackTimeRecord -= onRecord;
            }

            Assert.Equal(new[] { "SnapFlow1 Load", "SnapFlow1 Dispense" }, steps);
            TackTimeRecord[] rows = null;
            // Waits until the Dispense record has arrived, keeping the rows read on the last try.
            Collector.Eventually(() => (rows = Collector.FreeSql.Select<TackTimeRecord>().Where(r => r.WorkFlow == "SnapFlow1").ToList().ToArray())
                .Any(r => r.ActionID == (int)SnapFlow.Dispense));
            Assert.Equal(new[] { 0, 1 }, rows.OrderBy(r => r.Id).Select(r => r.ActionID));
            // GlueInfo is serialized as JSON.
            Assert.Equal("{\"Weight\":1.5}", rows.OrderBy(r => r.Id).First().Information);

            // A database out of reach: the caller is told, and the step is stored once it is back.
            var errors = new List<Exception>();
            Action<TackTimeRecord, Exception> onError = (record, exception) => errors.Add(exception);
            if (Directory.Exists("late")) Directory.Delete("late", true);
            // The folder does not exist, and SQLite cannot open a database file in a missing
            // folder, so every write fails until the folder is made.
            var late = new FreeSqlBuilder().UseConnectionString(DataType.Sqlite, "Data Source=late/tests.db").Build();
            // Nothing is registered, and the rows below take no sequence.
            TackTime.Start(late, header => { }).Wait();
            TackTime.OnTackTimeError += onError;
            try
            {
                TackTime.Row(LateFlow.Load).Snap();
                Collector.Eventually(() => errors.Count > 0);
            }
            finally
            {
                TackTime.OnTackTimeError -= onError;
            }
            Directory.CreateDirectory("late");
            TackTime.Row(LateFlow.Dispense).Snap();
            // Two records means the failed Load was stored together with the Dispense.
            Collector.Eventually(() => late.Select<TackTimeRecord>().ToList().Count == 2);
        }
    }
}
