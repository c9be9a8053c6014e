/*
 * Checks the per-cycle tables that GetTackTimeRecords returns. The header holds "时间" followed by
 * the step names, and each finished cycle is one row. A row holds the first step's time, then each
 * step's seconds since the step before it. Today's table comes from the database. For an earlier
 * day, Start archives the records once to a CSV file under the log folder, and the table is read
 * back from that file.
 */
using Garretor.Dispenser.TackTimes.Collector;
using Garretor.Dispenser.TackTimes.Entities;
using Garretor.Repositories;
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace Garretor.Dispenser.TackTimes.Tests
{
    public enum TodayFlow
    {
        Load,
        Dispense,
        Unload,
    }

    public enum ArchiveFlow
    {
        Load,
        Dispense,
        Unload,
    }

    public class RecordTableTests
    {
        /// <summary>
        /// Seven steps make two finished cycles, because the trailing Load closes the second one.
        /// </summary>
        private static readonly TodayFlow[] TwoCycles = { TodayFlow.Load, TodayFlow.Dispense, TodayFlow.Unload, TodayFlow.Load, TodayFlow.Dispense, TodayFlow.Unload, TodayFlow.Load };

        private static string[][] Cells(DataTable table)
        {
            return table.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(c => c.ToString()).ToArray()).ToArray();
        }

        [Fact]
        public void Today_gives_one_row_a_finished_cycle_from_the_database()
        {
            // Waiting on Start lets its archive run finish before the snaps begin.
            TackTime.Start(Collector.FreeSql, header => header.WorkFlow<TodayFlow>().Register()).Wait();
            var times = Collector.Snap("", TwoCycles);
            // Records are written in the background. With an empty sequence, the workflow name is
            // just the enum name.
            Collector.Eventually(() => Collector.FreeSql.Select<TackTimeRecord>().Where(r => r.WorkFlow == "TodayFlow").ToList().Count == TwoCycles.Length);

            var table = TackTime.Data.GetTackTimeRecords(DateTime.Today, "TodayFlow").Result;

            // Seconds(0) is 0, because times[0] is measured against itself. Seconds(3) is times[3]
            // - times[2], the gap from the first cycle's Unload to the second Load, rounded to 7
            // places.
            string Seconds(int i) => $"{Math.Round((times[i] - times[Math.Max(i - 1, 0)]).TotalSeconds, 7)}";
            Assert.Equal(new[] { "时间", "Load", "Dispense", "Unload" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[]
            {
                new[] { times[0].ToString("HH.mm.ss.fffffff"), Seconds(0), Seconds(1), Seconds(2) },
                new[] { times[3].ToString("HH.mm.ss.fffffff"), Seconds(3), Seconds(4), Seconds(5) },
            }, Cells(table));
        }

        [Fact]
        public void Earlier_days_are_archived_once_at_start_and_read_back_from_the_archive()
        {
            // The day is three days back at 08:00, so the first cycle's row is stamped
            // 08.00.00.0000000.
            var day = DateTime.Today.AddDays(-3).AddHours(8);
            // These are action IDs, 1.5 s apart: index 3, the second Load, falls at 08:00:04.5 and
            // measures 1.5 s from the Unload at 08:00:03.
            var steps = new[] { 0, 1, 2, 0, 1, 2, 0 };
            // First a workflow that closed no cycle that day.
            new FreeSqlRepository(Collector.FreeSql).InsertManyAsync(new[] { new TackTimeRecord { ActionID = 0, WorkFlow = "PartialFlow", TriggerTime = day } }
                .Concat(steps.Select((s, i) => new TackTimeRecord { ActionID = s, WorkFlow = "ArchiveFlow", TriggerTime = day.AddSeconds(1.5 * i) }))).Wait();

            // A first start that can't append to the archive leaves the records to the next one.
            var csv = Path.Combine(Collector.LogFolder, "archives", $"{day:yyyy-MM-dd}", "ArchiveFlow.csv");
            // A folder with the CSV file's own name prevents the file from being created.
            Directory.CreateDirectory(csv);
            TackTime.Start(Collector.FreeSql, header => header.WorkFlow<ArchiveFlow>().Register()).Wait();
            // With the folder gone, the second start can write the archive.
            Directory.Delete(csv);
            TackTime.Start(Collector.FreeSql, header => header.WorkFlow<ArchiveFlow>().Register()).Wait();
            var table = TackTime.Data.GetTackTimeRecords(day.Date, "ArchiveFlow").Result;

            Assert.Equal(new[] { "时间", "Load", "Dispense", "Unload" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // In the first row, Load reads 0 because it has no earlier step. Every other step is
            // 1.5 s after the one before it.
            Assert.Equal(new[]
            {
                new[] { "08.00.00.0000000", "0", "1.5", "1.5" },
                new[] { "08.00.04.5000000", "1.5", "1.5", "1.5" },
            }, Cells(table));

            // A third start must not append the same cycles again, so there are still 2 rows.
            TackTime.Start(Collector.FreeSql, header => header.WorkFlow<ArchiveFlow>().Register()).Wait();
            Assert.Equal(2, TackTime.Data.GetTackTimeRecords(day.Date, "ArchiveFlow").Result.Rows.Count);
            // A day with no records gives a table with no columns and no rows.
            var none = TackTime.Data.GetTackTimeRecords(day.Date.AddDays(-1), "ArchiveFlow").Result;
            Assert.Equal(0, none.Columns.Count + none.Rows.Count);
        }
    }
}
