/*
 * Starts the collector against a local SQLite database through FreeSql and prints each recorded
 * step and each error as they happen. If the table has no record from before today, it first
 * inserts a day-old run for the archive to pick up. It registers the GlueFlow enum twice, as
 * sequences "1" and "2", and snaps two cycles of its three steps on both. It then prints the step
 * times, cycle times and traces that TackTime.Data computes, followed by today's and yesterday's
 * cycle tables for GlueFlow1. Yesterday's table is read only after the background archive task has
 * ended.
 */
using FreeSql;
using Garretor.Dispenser.TackTimes.Collector;
using Garretor.Dispenser.TackTimes.Entities;
using System;
using System.Data;
using System.Linq;
using System.Threading;

namespace Garretor.Dispenser.TackTimes.Example
{
    [WorkFlow("en", "Glue dispensing")]
    [WorkFlow("zh_cn", "点胶")]
    public enum GlueFlow
    {
        [Motion("en", "Load", "The board comes in")]
        Load,
        [Motion("en", "Dispense", "Glue is laid on the board")]
        Dispense,
        [Motion("en", "Unload", "The board goes out")]
        Unload,
    }

    public class StepInfo
    {
        public int Cycle { get; set; }
    }

    public static class Program
    {
        public static void Main()
        {
            IFreeSql freeSql = new FreeSqlBuilder().UseConnectionString(DataType.Sqlite, "Data Source=tacktime.db").Build();
            TackTime.OnTackTimeRecord += (record, step) => Console.WriteLine($"{record.TriggerTime:HH:mm:ss.fff} {record.WorkFlow} {step}");
            TackTime.OnTackTimeError += (record, exception) => Console.WriteLine($"{record.WorkFlow}: {exception.Message}");
            var yesterday = DateTime.Today.AddDays(-1);
            // Seeds only when no record dated before today is in the table, so a rerun does not
            // add a second copy while the first is still there. The anonymous object's property is
            // named Today, and that name binds the query's @Today parameter.
            if (freeSql.Select<TackTimeRecord>().WithSql("SELECT * FROM TackTimeRecord WHERE TriggerTime < @Today", new { DateTime.Today }).ToList().Count == 0)
            {
                // Yesterday's records, as a machine that ran then would have left them; the start archives them.
                var steps = new[] { GlueFlow.Load, GlueFlow.Dispense, GlueFlow.Unload, GlueFlow.Load, GlueFlow.Dispense, GlueFlow.Unload, GlueFlow.Load };
                // Workflow "GlueFlow1" is the GlueFlow enum with sequence "1". The steps fall at
                // 10:00:00, 10:00:01.5, 10:00:03 and so on, 1.5 s apart. The trailing Load at
                // 10:00:09 closes the second cycle, so the seed holds two finished cycles,
                // starting at 10:00:00 and 10:00:04.5.
                freeSql.Insert(steps.Select((step, i) => new TackTimeRecord { ActionID = (int)step, WorkFlow = "GlueFlow1", TriggerTime = yesterday.AddHours(10).AddSeconds(1.5 * i) }));
            }
            // Registration runs inside Start, before the archive task begins. The returned task is
            // the archive run that is awaited further down.
            var archive = TackTime.Start(freeSql, header => header.WorkFlow<GlueFlow>("1").WorkFlow<GlueFlow>("2").Register());

            // Indexed by the step's enum value: Load pauses 120 ms, Dispense 250 ms and Unload 80
            // ms.
            var pauses = new[] { 120, 250, 80 };
            for (int cycle = 0; cycle < 2; cycle++)
            {
                foreach (GlueFlow step in Enum.GetValues(typeof(GlueFlow)))
                {
                    foreach (var sequence in new[] { "1", "2" })
                    {
                        // Both sequences snap the same step one right after the other, so their
                        // trigger times differ only by the call time. The StepInfo object is
                        // stored with the record as JSON.
                        TackTime.Row(step).WorkFlowSeq(sequence).Information(new StepInfo { Cycle = cycle }).Snap();
                    }
                    // The pause comes after the step is snapped, so it becomes the time measured
                    // to the next step.
                    Thread.Sleep(pauses[(int)step]);
                }
            }
            // This extra Load closes the second cycle on sequence "1" only, so sequence "2" keeps
            // an unfinished cycle.
            TackTime.Row(GlueFlow.Load).WorkFlowSeq("1").Snap();
            Thread.Sleep(1000); // the records reach the database in the background

            foreach (GlueFlow step in Enum.GetValues(typeof(GlueFlow)))
            {
                Console.WriteLine($"TT {step}: {TackTime.Data.TT(step, "1")} s");
            }
            foreach (var workflow in TackTime.Data.CT())
            {
                // The inner keys are action IDs, which is why they are cast back to GlueFlow for
                // printing.
                Console.WriteLine($"CT {workflow.Key}: {string.Join(", ", workflow.Value.Select(v => $"{(GlueFlow)v.Key}={v.Value}"))}");
            }
            foreach (var workflow in TackTime.Data.TT_Trace())
            {
                Console.WriteLine($"TT_Trace {workflow.Key}: {string.Join("; ", workflow.Value.Select(v => $"{(GlueFlow)v.Key}=[{string.Join(", ", v.Value)}]"))}");
            }
            foreach (var workflow in TackTime.Data.CT_Trace())
            {
                // Only the values before the first zero are printed.
                Console.WriteLine($"CT_Trace {workflow.Key}: [{string.Join(", ", workflow.Value.TakeWhile(v => v != 0))}]");
            }
            Print("Today", TackTime.Data.GetTackTimeRecords(DateTime.Today, "GlueFlow1").Result);
            // Yesterday's records are archived in the background, so the read waits for that run
            // to end.
            archive.Wait();
            Print("Yesterday", TackTime.Data.GetTackTimeRecords(yesterday, "GlueFlow1").Result);
        }

        /// <summary>
        /// Prints the column names and then each row, with cells separated by tabs.
        /// </summary>
        private static void Print(string title, DataTable table)
        {
            Console.WriteLine($"{title}: {table.Rows.Count} cycles");
            Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow row in table.Rows)
            {
                Console.WriteLine(string.Join("\t", row.ItemArray));
            }
        }
    }
}
