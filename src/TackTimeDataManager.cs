/*
 * Records motion tack times per workflow, keeps the recent ones in a shared memory cache for live
 * views, and copies records from before today from the database into one CSV file per day under
 * C:\TackTimeLog\<process name>. OnMotionTrigger measures the gap since the previous trigger of
 * the same workflow, keeps the last 20 gaps per action and publishes them under a "tacktime_"
 * cache key. TT, CT, TT_Trace and CT_Trace read that key back in different shapes.
 * GetTackTimeRecords builds a table with one row per cycle, either from today's database rows or
 * from an older day's CSV; a cycle ends where the next record's action id is lower.
 * OnTackTimeBackup writes that same row layout to CSV and stores a per-workflow cursor in
 * TackTime.ini, which the constructor loads again. The Enable switch in the same INI file gates
 * OnMotionTrigger.
 */
using FreeSql;
using Garretor.Dispenser.TackTimes.Entities;
using Garretor.Dispenser.TackTimes.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Garretor.Dispenser.TackTimes.Collector
{
    internal class TackTimeDataManager: ITackTimeDataManager
    {
        private IFreeSql TackFreeSql { get; set; }

        // 将工时存储集中到缓存进行统一处理
        private ConcurrentDictionary<string, (double, int, Queue<double>)> MotionAvgTackTimes = new ConcurrentDictionary<string, (double, int, Queue<double>)>();

        /// <summary>
        /// The Elapsed handler only stops the timer, and OnMotionTrigger starts it again on each
        /// accepted trigger.
        /// </summary>
        private System.Timers.Timer Timer {  get; set; }
        /// <summary>
        /// The switch is read once from the Enable key of the Property section in TackTime.ini and
        /// then cached in enabled. A missing or unparsable value counts as true, and "true" is
        /// written back so the next start finds a valid value.
        /// </summary>
        public bool Enabled
        {
            get
            {
                if (enabled == null)
                {
                    var keypath = Path.Combine("C:\\TackTimeLog", Process.GetCurrentProcess().ProcessName, "TackTime.ini");
                    var enbstr = keypath.ReadItemValue("Property", "Enable");
                    if ( bool.TryParse( enbstr, out var en ) )
                    {
                        enabled = en;
                    }
                    else
                    {
                        enabled = true;
                        keypath.WriteValue("Property", "Enable", "true");
                    }
                }
                return enabled.Value;
            }
            set
            {
                // This compares against the switch as the getter reads it, so writes only reach the
                // INI file when the value actually changes.
                if (value != Enabled)
                {
                    enabled = value;
                    var keypath = Path.Combine("C:\\TackTimeLog", Process.GetCurrentProcess().ProcessName, "TackTime.ini");
                    keypath.WriteValue("Property", "Enable", enabled.ToString());
                }
            }
        }

        /// <summary>
        /// Set on each accepted trigger. OnTackTimeBackup only chains a further pass once 30
        /// minutes have passed without one.
        /// </summary>
        private DateTime LastMotionTrigger { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Null until Enabled is first read; the getter fills it from the INI file.
        /// </summary>
        private bool? enabled { get; set; }
        /// <summary>
        /// Maps the enum type name plus sequence to the stamp of the latest trigger of any action
        /// in that workflow. That stamp is the base for the next interval, so each interval is
        /// measured from the previous action, not from the same action's last run.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> WorkFlowTimestamps = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Per workflow, holds the file time (UTC) of the last archived record and the Id of the
        /// record that closed the last archived cycle. These mirror the Utc and Guid keys of the
        /// workflow's INI section.
        /// </summary>
        private ConcurrentDictionary<string, (long, long)> RecordsBackupCursor = new ConcurrentDictionary<string, (long, long)>();

        public TackTimeDataManager(IFreeSql freesql)
        {
            TackFreeSql = freesql;
            Timer = new System.Timers.Timer(30 * 60 * 1000);//30分钟
            Timer.Elapsed += (sender, e) =>
            {
                Timer.Stop();
            };
            Timer.Start();
            // Each INI section whose name does not contain "Property" is read as a workflow
            // cursor. Its Utc and Guid values must parse as long, or long.Parse throws out of the
            // constructor.
            var loadpath = Path.Combine("C:\\TackTimeLog", Process.GetCurrentProcess().ProcessName, "TackTime.ini");
            if (File.Exists(loadpath))
            {
                var names = IniParser.ReadSectionNames(loadpath);
                foreach (var w in names)
                {
                    if (w.Contains("Property"))
                    {
                        continue;
                    }
                    if (!RecordsBackupCursor.ContainsKey(w))
                    {
                        var utc = loadpath.ReadItemValue(w, "Utc");
                        var guid = loadpath.ReadItemValue(w, "Guid");
                        RecordsBackupCursor.TryAdd(w, (long.Parse(utc), long.Parse(guid)));
                    }
                }
            }
        }

        /// <summary>
        /// Scans the cached list in order and returns the first entry whose key equals the action's
        /// integer value. OnMotionTrigger writes each action's intervals newest first, so if the
        /// cache keeps that order, this is the latest interval.
        /// </summary>
        public double TT<TEnum>(TEnum action, string workflowseq = "") where TEnum : Enum
        {
            // The cache key has to match the prefix OnMotionTrigger writes, which is "tacktime_"
            // followed by the enum name and sequence. When nothing matches, the method returns -1.
            List<KeyValuePair<ushort, double>> values = TackTimeShareCache.ReadValueFromMemory($"tacktime_{typeof(TEnum).Name + workflowseq}");

            foreach (KeyValuePair<ushort, double> valuePair in values)
            {
                if (valuePair.Key == Convert.ToInt32(action))
                {
                    return valuePair.Value;
                }
            }
            return -1;
        }

        /// <summary>
        /// 当前工况动作工时
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, List<KeyValuePair<int,double>>> CT()
        {
            // Workflow names come from the "tacktime" info object. Within each list, only the
            // first entry of each run of equal action ids is kept. For example, keys [3,3,5,5]
            // with values [1.2,1.1,0.8,0.9] give [(3,1.2),(5,0.8)]. A workflow whose list is empty
            // gets no entry.
            Dictionary<string, List<KeyValuePair<int, double>>> motions = new Dictionary<string, List<KeyValuePair<int, double>>>();
            JsonObject workflows = TackTimeShareCache.ReadInfoFromMemory("tacktime");
            foreach (KeyValuePair<string, JsonNode> workflow in workflows)
            {
                ushort prekey = ushort.MaxValue;
                List<KeyValuePair<ushort, double>> values = TackTimeShareCache.ReadValueFromMemory($"tacktime_{workflow.Key}");
                foreach (KeyValuePair<ushort, double> value in values)
                {
                    if (prekey == value.Key)
                        continue;
                    if (motions.ContainsKey(workflow.Key))
                    {
                        motions[workflow.Key].Add(new KeyValuePair<int, double>(value.Key, value.Value));
                    }
                    else
                    {
                        motions[workflow.Key] = new List<KeyValuePair<int, double>>() { new KeyValuePair<int, double>(value.Key, value.Value) };
                    }
                    prekey = value.Key;
                }
            }
            return motions;
        }

        /// <summary>
        /// 执行动作工时趋势
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, List<KeyValuePair<int, double[]>>> TT_Trace()
        {
            //先读取过去20条工时记录，按动作序列映射存储 [{(int)Action, x1,y1,x2,y2, .... xn, yn}]
            Dictionary<string, List<KeyValuePair<int, double[]>>> tts_2d = new Dictionary<string, List<KeyValuePair<int, double[]>>>();
            // Groups every cached value by action id, keeping list order. For example, keys
            // [3,3,5] with values [1.2,1.1,0.8] give [(3,[1.2,1.1]),(5,[0.8])]. This is the
            // per-action history, not just one value.
            JsonObject workflows = TackTimeShareCache.ReadInfoFromMemory("tacktime");
            foreach ( KeyValuePair<string, JsonNode> workflow in workflows )
            {
                Dictionary<int, List<double>> traces = new Dictionary<int, List<double>>(); //工时趋势数据
                List<KeyValuePair<ushort, double>> values = TackTimeShareCache.ReadValueFromMemory($"tacktime_{workflow.Key}");
                foreach (KeyValuePair<ushort, double> value in values)
                {
                    if (traces.ContainsKey(value.Key))
                    {
                        traces[value.Key].Add(value.Value);
                    }
                    else
                    {
                        traces.Add(value.Key, new List<double>() { value.Value });
                    }
                }

                foreach (KeyValuePair<int, List<double>> traceValues in traces)
                {
                    if (tts_2d.ContainsKey(workflow.Key))
                    {
                        tts_2d[workflow.Key].Add(new KeyValuePair<int, double[]>(traceValues.Key, traceValues.Value.ToArray()));
                    }
                    else
                    {
                        tts_2d[workflow.Key] = new List<KeyValuePair<int, double[]>>() { new KeyValuePair<int, double[]>(traceValues.Key, traceValues.Value.ToArray()) };
                    }
                }
            }

            return tts_2d;
        }

        /// <summary>
        /// 获取当前工况的工时趋势数据
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, double[]> CT_Trace()
        {
            //先读取过去20条工时记录，按动作序列映射存储 [{(int)Action, x1,y1,x2,y2, .... xn, yn}]
            Dictionary<string, double[]> tts_1d = new Dictionary<string, double[]>();
            // Sums the values by their position inside each run of equal action ids, so slot k
            // holds the sum of every action's k-th value. For example, keys [3,3,5,5] with values
            // [1.0,1.1,0.5,0.6] give [1.5,1.7,0,…], which is the total cycle time per cycle
            // position.
            JsonObject workflows = TackTimeShareCache.ReadInfoFromMemory("tacktime");
            foreach (KeyValuePair<string, JsonNode> workflow in workflows)
            {
                ushort prekey = ushort.MaxValue;
                int iterator = 0;
                List<KeyValuePair<ushort, double>> values = TackTimeShareCache.ReadValueFromMemory($"tacktime_{workflow.Key}");
                foreach (KeyValuePair<ushort, double> value in values)
                {
                    // A change of action id resets the position to 0; a repeated id moves to the
                    // next slot.
                    if (prekey != value.Key)
                    {
                        iterator = 0;
                    }
                    else
                    {
                        iterator++;
                    }
                    if (!tts_1d.ContainsKey(workflow.Key))
                    {
                        // Twenty slots match the 20 intervals OnMotionTrigger keeps per action. A
                        // run longer than 20 would index past the end, and slots that are not
                        // reached stay 0.
                        tts_1d.Add(workflow.Key, new double[20]);
                    }
                    tts_1d[workflow.Key][iterator] += value.Value;
                    prekey = value.Key;
                }
            }

            return tts_1d;
        }

        public async Task<DataTable> GetTackTimeRecords(DateTime dateTime, string workflow)
        {
            DataTable dataTable = new DataTable();
            // Only a value equal to DateTime.Today (midnight) reads the database. Any other value,
            // including today with a time part, reads the archive CSV for that date.
            if (dateTime == DateTime.Today)
            {
                await Task.Run(() =>
                {
                    var records  = TackFreeSql.Select<TackTimeRecord>().WithSql("SELECT * FROM TackTimeRecord WHERE TriggerTime >= @TriggerTime AND WorkFlow = @WorkFlow", new { TriggerTime = DateTime.Today, WorkFlow = workflow }).ToList();
                    // Ordering by time and then action id lets a drop in ActionID between
                    // neighbours mark the end of a cycle.
                    var sequences = records.OrderBy(w => w.TriggerTime).ThenBy(w => w.ActionID);
                    // Without header descriptions for the workflow, no columns are made and the
                    // returned table is empty.
                    if (TackTimeHeader.TackTimeDescriptions.ContainsKey(workflow))
                    {
                        var headers = TackTimeHeader.TackTimeDescriptions[workflow].Values;
                        dataTable.Columns.Add(new DataColumn("时间"));
                        foreach (var header in headers)
                        {
                            dataTable.Columns.Add(new DataColumn($"{header}"));
                        }

                        var recordRow = dataTable.NewRow();
                        // recordTime starts at the first record's time, so the first cell is 0.
                        // After that, each cell is the seconds since the record before it, across
                        // cycle boundaries.
                        var recordTime = sequences.Any() ? sequences.First().TriggerTime : DateTime.MinValue;
                        int j = 1;
                        for (int i = 0; i < sequences.Count(); ++i)
                        {
                            // When j has run past the last column, that record is not written; j
                            // goes back to 1 and recordTime is left unchanged.
                            if ( j >= dataTable.Columns.Count)
                            {
                                j = 1;
                            }
                            else if ( i < sequences.Count() - 1 )
                            {
                                var first = sequences.ElementAt(i);
                                var second = sequences.ElementAt(i + 1);
                                // The time column takes the trigger time of the first record
                                // placed in the row.
                                if (recordRow[0] is DBNull)
                                {
                                    recordRow[0] = first.TriggerTime.ToString("HH.mm.ss.fffffff");
                                }
                                // For example, with actions 1,2,3,1,2 at t0, t0+1, t0+3, t0+4 and
                                // t0+6, the first row gets cells 0, 1 and 2 and is added at action
                                // 3. The next row starts with 1, the gap from action 3 to the next
                                // action 1.
                                recordRow[j] = $"{Math.Round((first.TriggerTime - recordTime).TotalSeconds, 7)}";
                                recordTime = first.TriggerTime;
                                // A higher action id followed by a lower one closes the cycle, so
                                // the row is added and a fresh one started.
                                if (first.ActionID > second.ActionID)
                                {
                                    dataTable.Rows.Add(recordRow);
                                    recordRow = dataTable.NewRow();
                                    j = 1;
                                }
                                else
                                {
                                    j++;
                                }
                            }
                            else
                            {
                                var last = sequences.ElementAt(i);
                                var previous = (i > 0) ? sequences.ElementAt(i - 1) : sequences.ElementAt(i);
                                // A cycle that the last record closes was added at the record
                                // before it, so no row is added here; the partial cycle is left
                                // out of the table.
                                if ( previous.ActionID > last.ActionID)
                                {
                                    recordRow = dataTable.NewRow();
                                    recordTime = previous.TriggerTime;
                                    j = 1;
                                }
                                else
                                {
                                    j++;
                                }
                            }
                        }
                    }
                });
            }
            else
            {
                // Archive files are laid out as archives/yyyy-MM-dd/<workflow>.csv, the same path
                // OnTackTimeBackup writes. A missing file gives an empty table.
                string filePath = Path.Combine("C:\\TackTimeLog", Process.GetCurrentProcess().ProcessName, "archives", $"{dateTime:yyyy-MM-dd}", $"{workflow}.csv");
                if (File.Exists(filePath))
                {
                    await Task.Run(() =>
                    {
                        using (StreamReader stream = new StreamReader(File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read), Encoding.UTF8))
                        {
                            // The first line gives the column names. An empty file returns a table
                            // with no columns.
                            string line = stream.ReadLine();
                            if (line == null) return;
                            string[] row_column = line.Split(',');
                            foreach (string name in row_column)
                            {
                                dataTable.Columns.Add(new DataColumn(name));
                            }
                            while (!stream.EndOfStream)
                            {
                                line = stream.ReadLine();
                                if (line != null)
                                {
                                    // Fields are split on plain commas, and a line must not have
                                    // more fields than the header has columns.
                                    string[] record_row = line.Split(',');
                                    var dataRow = dataTable.NewRow();
                                    for (int i = 0; i < record_row.Length; i++)
                                    {
                                        dataRow[i] = record_row[i];
                                    }
                                    dataTable.Rows.Add(dataRow);
                                }
                                else break;
                            }
                            stream.Close();
                        }
                    });
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Ignored while Enabled is false. MotionAvgTackTimes is keyed by "&lt;enum
        /// name&gt;&lt;sequence&gt;-&lt;action id&gt;" and holds the last raw interval, the trigger
        /// count and a queue of rounded intervals. The first trigger of a key creates an empty
        /// entry.
        /// </summary>
        public void OnMotionTrigger<TEnum>(int actionid, DateTime stamp, string workflowseq = "") where TEnum : Enum
        {
            if (!Enabled) return;
            string key = $"{typeof(TEnum).Name}{workflowseq}-{actionid}";
            if (!MotionAvgTackTimes.TryGetValue(key, out (double, int, Queue<double>) avg))
            {
                avg = (0, 0, new Queue<double>());
                MotionAvgTackTimes.TryAdd(key, avg);
            }

            // The first trigger of a workflow has no earlier stamp, so its interval is 0.
            if (!WorkFlowTimestamps.TryGetValue($"{typeof(TEnum).Name + workflowseq}", out var timestamp))
            {
                timestamp = stamp;
            }

            // For example, action 1 at 10:00:00 and then action 2 at 10:00:02.5 in the same
            // workflow enqueue 0 for action 1 and 2.5 for action 2. The queue keeps at most the 20
            // newest values.
            avg.Item3.Enqueue(Math.Round((stamp - timestamp).TotalSeconds, 2));
            if (avg.Item3.Count > 20) avg.Item3.Dequeue();
            // Item1 stores the latest interval unrounded. Item2 counts the triggers, and the same
            // queue instance is carried over.
            double avgtacktime = (stamp - timestamp).TotalSeconds;
            MotionAvgTackTimes[key] = (avgtacktime, avg.Item2+1, avg.Item3);
            // TryAdd only applies when this is the workflow's first stamp. Otherwise the indexer
            // moves the base forward to this trigger.
            if (timestamp == stamp)
                WorkFlowTimestamps.TryAdd($"{typeof(TEnum).Name + workflowseq}", stamp);
            else
                WorkFlowTimestamps[$"{typeof(TEnum).Name + workflowseq}"] = stamp;

            LastMotionTrigger = DateTime.Now;
            Timer.Start();
            List<KeyValuePair<ushort, double>> intervals = new List<KeyValuePair<ushort, double>>();
            // Reversing the queue lists the newest interval first. Every entry carries this action
            // id, and the cache write is given the action id too.
            foreach (double seconds in MotionAvgTackTimes[key].Item3.Reverse())
            {
                intervals.Add(new KeyValuePair<ushort, double>((ushort)actionid, seconds));
            }
            TackTimeShareCache.WriteValueInMemory($"tacktime_{typeof(TEnum).Name + workflowseq}", intervals, actionid);
        }

        /// <summary>
        /// Archives at most size database rows older than today per pass. Rows are grouped by
        /// workflow and turned into CSV lines, one per closed cycle, in the same layout as
        /// GetTackTimeRecords. Each workflow's cursor then advances and is saved to TackTime.ini.
        /// </summary>
        public void OnTackTimeBackup(int size)
        {
            int count = 0;
            try
            {
                long id = 0;
                // With no cursor yet, the query starts from Id 0.
                if (RecordsBackupCursor.Count > 0)
                {
                    id = RecordsBackupCursor.Values.Min(r => r.Item2);
                }
                // The cursor with the lowest stored Id sets the query floor, so a workflow that
                // lags behind makes the query return rows again for workflows already archived
                // further on; the per-workflow archived Id check further down skips those rows.
                var tasklist = TackFreeSql.Select<TackTimeRecord>().WithSql("SELECT * FROM TackTimeRecord WHERE TriggerTime < @TriggerTime AND Id > @Id LIMIT @SIZE", new { TriggerTime = DateTime.Today, Id = id, SIZE = size }).ToList();
                var sets = tasklist.GroupBy(r => r.WorkFlow);
                foreach (var set in sets)
                {
                    var ordered = set.OrderBy(w => w.TriggerTime).ThenBy(w => w.ActionID);
                    var name = set.Key;
                    // The archive file is dated by the earliest record in the workflow's batch,
                    // including records already archived.
                    var currentTime = ordered.First().TriggerTime;
                    var currentDate = currentTime.Date;

                    var path = Path.Combine("C:\\TackTimeLog", Process.GetCurrentProcess().ProcessName, "archives", $"{currentDate:yyyy-MM-dd}", $"{name}.csv");
                    var loadpath = Path.Combine("C:\\TackTimeLog", Process.GetCurrentProcess().ProcessName, "TackTime.ini");

                    List<String> texts = new List<string>();

                    bool needheader = false;
                    StringBuilder sb = new StringBuilder();
                    // Without a stored cursor, the first interval is measured from the first
                    // record itself, giving 0. With a cursor, it is the gap since the last
                    // archived record.
                    var lastTime = ordered.First().TriggerTime;
                    long archivedId = 0;
                    if (RecordsBackupCursor.ContainsKey(name))
                    {
                        lastTime = DateTime.FromFileTimeUtc(RecordsBackupCursor[name].Item1);
                        archivedId = RecordsBackupCursor[name].Item2;
                    }
                    for (int i = 0; i < ordered.Count(); ++i)
                    {
                        // Records at or below the workflow's archived Id were written by an
                        // earlier pass.
                        if (archivedId >= ordered.ElementAt(i).Id)
                            continue;
                        if (i < ordered.Count() - 1)
                        {
                            var first = ordered.ElementAt(i);
                            var second = ordered.ElementAt(i + 1);
                            if (sb.Length <= 0)
                            {
                                sb.Append($"{first.TriggerTime.ToString("HH.mm.ss.fffffff")}");
                            }
                            sb.Append($",{Math.Round((first.TriggerTime - lastTime).TotalSeconds, 7)}");
                            lastTime = first.TriggerTime;
                            if (first.ActionID > second.ActionID)
                            {
                                // A cycle that ends on a later date than the file's date stops
                                // this workflow's pass, so the file only receives that date's
                                // lines.
                                if (first.TriggerTime.Date.CompareTo(currentDate) != 0)
                                {
                                    //只会备份当日之前的记录
                                    break;
                                }
                                texts.Add(sb.ToString());
                                sb.Clear();
                                // The cursor moves to the record that closed the cycle, so a cycle
                                // still open at the end of the batch is read again on the next
                                // pass.
                                archivedId = first.Id;
                                if (RecordsBackupCursor.ContainsKey(name))
                                {
                                    RecordsBackupCursor[name] = (lastTime.ToFileTimeUtc(), archivedId);
                                }
                                else
                                {
                                    RecordsBackupCursor.TryAdd(name, (lastTime.ToFileTimeUtc(), archivedId));
                                }
                            }
                        }
                        else
                        {
                            var last = ordered.ElementAt(i);
                            var previous = (i > 0) ? ordered.ElementAt(i - 1) : ordered.ElementAt(i);
                            // When the cycle closed at the record before the last one, the cursor
                            // is set to that record again; the open trailing cycle in sb is not
                            // written.
                            if (previous.ActionID > last.ActionID)
                            {
                                archivedId = previous.Id;
                                lastTime = previous.TriggerTime;
                                if (RecordsBackupCursor.ContainsKey(name))
                                {
                                    RecordsBackupCursor[name] = (lastTime.ToFileTimeUtc(), archivedId);
                                }
                                else
                                {
                                    RecordsBackupCursor.TryAdd(name, (lastTime.ToFileTimeUtc(), archivedId));
                                }
                            }
                        }
                    }

                    // A workflow with no cycle closed yet has no cursor and nothing to write.
                    if (!RecordsBackupCursor.ContainsKey(name)) continue;

                    if (!Directory.Exists(Path.GetDirectoryName(path)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                    }
                    // The header is only written when the file is created, and only if
                    // descriptions exist for the workflow.
                    if ( !File.Exists(path) )
                    {
                        needheader = true;
                    }
                    using (StreamWriter stream = new StreamWriter(File.Open(path, FileMode.Append, FileAccess.Write, FileShare.Read), Encoding.UTF8))
                    {
                        if ( needheader )
                        {
                            if (TackTimeHeader.TackTimeDescriptions.ContainsKey(name))
                            {
                                var headers = TackTimeHeader.TackTimeDescriptions[name].Values;
                                stream.WriteLine("时间," + string.Join(",", headers));
                            }
                        }
                        foreach (var item in texts)
                        {
                            stream.WriteLine(item);
                        }
                        stream.Flush();
                        stream.Close();
                    }
                    // The cursor is saved after the CSV is written, so rows whose append fails are
                    // queried again.
                    loadpath.WriteValue(name, "Utc", RecordsBackupCursor[name].Item1.ToString());
                    loadpath.WriteValue(name, "Guid", RecordsBackupCursor[name].Item2.ToString());
                }
                // count stays 0 when an exception ends the pass, and then no further pass is
                // chained.
                count = tasklist.Count;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"OnTackTimeBackup-{ex.Message}\r\n{ex.StackTrace}");
            }
            finally
            {
                if (count > 0)
                {
                    // A full batch of at least 1000 rows with no trigger in the last 30 minutes
                    // starts another pass of the same size. For example, 1000 rows lead to a
                    // second pass; if that one finds 400, the chain stops. A size below 1000 never
                    // chains, since count cannot exceed it.
                    if (count >= 1000)
                    {
                        if (LastMotionTrigger < DateTime.Now.AddMinutes(-30))
                        {
                            Thread.Yield();
                            OnTackTimeBackup(count);
                        }
                    }
                }
            }
        }

    }
}
