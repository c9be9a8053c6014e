using FreeSql;
using Garretor.Dispenser.TackTimes.Collector;
using Garretor.Dispenser.TackTimes.Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The collector keeps its state in statics and in the shared block, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garretor.Dispenser.TackTimes.Tests
{
    /// <summary>
    /// The database that every test hands to TackTime (a row keeps the first repository of its enum),
    /// made new, with the collector's log folder, once a run.
    /// </summary>
    internal static class Collector
    {
        public static readonly string LogFolder = Path.Combine("C:\\TackTimeLog", Process.GetCurrentProcess().ProcessName);
        public static readonly IFreeSql FreeSql = Create();

        private static IFreeSql Create()
        {
            if (Directory.Exists("C:\\TackTimeLog")) Directory.Delete("C:\\TackTimeLog", true);
            File.Delete("tests.db");
            File.Delete("tests.db-journal"); // left by a run that ended inside a transaction
            return new FreeSqlBuilder().UseConnectionString(DataType.Sqlite, "Data Source=tests.db").Build();
        }

        /// <summary>
        /// Snaps the steps in turn on the workflow's sequence, a short pause apart, and gives their
        /// trigger times.
        /// </summary>
        public static List<DateTime> Snap<TEnum>(string sequence, params TEnum[] steps) where TEnum : Enum
        {
            var times = new List<DateTime>();
            Action<TackTimeRecord, string> onRecord = (record, step) => times.Add(record.TriggerTime);
            TackTime.OnTackTimeRecord += onRecord;
            try
            {
                foreach (var step in steps)
                {
                    TackTime.Row(step).WorkFlowSeq(sequence).Snap();
                    Thread.Sleep(30);
                }
            }
            finally
            {
                TackTime.OnTackTimeRecord -= onRecord;
            }
            return times;
        }

        /// <summary>
        /// Waits for what the collector does in the background.
        /// </summary>
        public static void Eventually(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.Now > until) throw new TimeoutException("the collector did not get there in 10 s");
                Thread.Sleep(20);
            }
        }
    }
}
