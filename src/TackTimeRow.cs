/*
 * Records single step occurrences of an enum-described workflow and writes them to the repository
 * in batches on a background task. Each row holds one TackTimeRecord stamped at construction; Snap
 * checks disk space, drops an immediate repeat of the workflow's last step, queues the record,
 * raises the record event and forwards the step to the data manager. The queue, last-step table,
 * repository and writer flag are static in a generic class, so they are shared by rows of the same
 * TEnum, and at most one writer task per TEnum drains its queue at a time.
 */
using Garretor.Dispenser.TackTimes.Entities;
using Garretor.Repositories;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Garretor.Dispenser.TackTimes.Collector
{
    /// <summary>
    /// 节拍行
    /// </summary>
    internal class TackTimeRow<TEnum> : ITackTimeRow where TEnum : System.Enum
    {
        /// <summary>
        /// First drive whose name contains "c" in any case; its free space gates every Snap.
        /// </summary>
        private readonly DriveInfo driveInfo;
        /// <summary>
        /// Set by the first row constructed for this TEnum; repositories passed to later rows are
        /// ignored.
        /// </summary>
        private static IRepository TackRepository
        {
            get; set;
        }
        private TackTimeRecord Record
        {
            get; set;
        }

        private string WorkFlowSequence { get; set; } = string.Empty;
        // 记录队列（高速生产者）
        private static ConcurrentQueue<TackTimeRecord> TackTimeQueue { get; set; } = new ConcurrentQueue<TackTimeRecord>();
        /// <summary>
        /// Last step ID recorded per workflow key (type name plus sequence), used to drop
        /// consecutive repeats.
        /// </summary>
        private static ConcurrentDictionary<string, int> TackTimeCurrent { get; set; } = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// 1 while a writer task is draining the queue, 0 otherwise; changed only through
        /// Interlocked.
        /// </summary>
        private static int _isWriting = 0;

        public TackTimeRow(IRepository repository, TEnum action)
        {
            TackRepository ??= repository;
            // WorkFlow starts as the enum type name; Snap appends the sequence.
            Record = new TackTimeRecord { ActionID = Convert.ToInt32(action), WorkFlow = action.GetType().Name, TriggerTime = DateTime.Now };
            driveInfo = DriveInfo.GetDrives().FirstOrDefault(d=>d.Name.IndexOf("c",StringComparison.OrdinalIgnoreCase)>=0);
        }

        public void Snap()
        {
            // TotalFreeSpace is in bytes, so two divisions by 1024 give MiB, compared with 5120
            // MiB (5 GiB). With 4 GiB free, 4096 < 5120, so the error event is raised and nothing
            // is queued.
            if (driveInfo.TotalFreeSpace / 1024 / 1024 < 5 * 1024)
            {
                TackTime.RaiseOnTackTimeError(Record,new Exception("磁盘空间不足，无法记录节拍数据"));
                return;
            }
            Record.WorkFlow = Record.WorkFlow + this.WorkFlowSequence;
            // A step equal to the last one recorded for the same key is ignored: snapping steps 1,
            // 1, 2 stores only 1 and 2.
            if (TackTimeCurrent.TryGetValue(Record.WorkFlow, out int current))
            {
                if (Record.ActionID == current) return;
                TackTimeCurrent[Record.WorkFlow] = Record.ActionID;
            }
            else
            {
                TackTimeCurrent.TryAdd(Record.WorkFlow, Record.ActionID);
            }

            // 入队后立即返回，不等待写入
            TackTimeQueue.Enqueue(Record);
            TackTime.RaiseOnTackTimeRecord(Record, Enum.GetName(typeof(TEnum), Record.ActionID));
            ((TackTimeDataManager)TackTime.Data).OnMotionTrigger<TEnum>(Record.ActionID, Record.TriggerTime, WorkFlowSequence);

            // 尝试启动写入任务（仅当未在写入时）
            if (Interlocked.CompareExchange(ref _isWriting, 1, 0) == 0)
            {
                // Only the caller that flips the flag from 0 to 1 starts a writer; others rely on
                // the running writer to pick up their record.
                _ = Task.Run(TackTimeWriter);
            }
        }

        /// <summary>
        /// Sets the suffix Snap appends to the workflow key, so it has to be called before Snap.
        /// </summary>
        public ITackTimeRow WorkFlowSeq(string sequence)
        {
            this.WorkFlowSequence = sequence;
            return this;
        }
        public ITackTimeRow Information<TInfo>(TInfo info) where TInfo : class, new()
        {
            Record.Information = info.ToJson();
            return this;
        }

        /// <summary>
        /// Drains the queue in batches of up to 1000 records per InsertManyAsync call, looping
        /// until the queue is found empty.
        /// </summary>
        private async Task TackTimeWriter()
        {
            try
            {
                while (true)
                {
                    // 临时列表用于批量写入
                    var records = new List<TackTimeRecord>();

                    // 从队列中取出所有现有记录
                    while (records.Count < 1000)
                    {
                        if (TackTimeQueue.TryDequeue(out TackTimeRecord? record))
                        {
                            records.Add(record);
                        }
                        else
                        {
                            break;
                        }
                    }

                    // 批量插入
                    if (records.Count > 0)
                    {
                        try
                        {
                            await TackRepository.InsertManyAsync(records);
                        }
                        catch (Exception ex)
                        {
                            // The batch goes back to the queue for the next writer, and the caller
                            // is told.
                            foreach (var item in records) TackTimeQueue.Enqueue(item);
                            // Re-queued records go to the tail, behind any that arrived meanwhile,
                            // so stored order can differ from trigger order; the error event
                            // carries only the batch's first record.
                            TackTime.RaiseOnTackTimeError(records[0], ex);
                            // Rethrowing ends this writer through the outer catch.
                            throw;
                        }
                        await Task.Yield(); // 让出CPU，避免忙等待
                    }

                    // 检查是否有新记录到达（在循环退出前）
                    if (TackTimeQueue.IsEmpty)
                    {
                        // The flag is cleared before the queue is checked again. A Snap that
                        // enqueued after the first IsEmpty check but still saw the flag set
                        // started no writer, so this writer reclaims the flag and continues; if
                        // another Snap already claimed it, this one exits.
                        Interlocked.Exchange(ref _isWriting, 0);

                        // 再次检查（防止race condition）
                        if (TackTimeQueue.IsEmpty || Interlocked.CompareExchange(ref _isWriting, 1, 0) != 0)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 异常处理和日志
                System.Diagnostics.Debug.WriteLine(ex.Message + "\n\r" + ex.StackTrace);
                // On failure the flag is cleared; the next Snap starts a new writer.
                Interlocked.Exchange(ref _isWriting, 0);
            }
        }
    }
}
