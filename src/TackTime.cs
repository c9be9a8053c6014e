using FreeSql;
using Garretor.Dispenser.TackTimes.Entities;
using Garretor.Repositories;
using System;
using System.Threading.Tasks;

namespace Garretor.Dispenser.TackTimes.Collector
{
    /// <summary>
    /// The start of the collector, and the only way to get a row for an action.
    /// </summary>
    public static class TackTime
    {
        private static IRepository TackRepository
        {
            get; set;
        }
        public static ITackTimeDataManager Data
        {
            get; private set;
        }
        /// <summary>
        /// A step was recorded: the record and the step's name.
        /// </summary>
        public static event Action<TackTimeRecord, string> OnTackTimeRecord;
        /// <summary>
        /// A step could not be recorded, e.g. for low disk space.
        /// </summary>
        public static event Action<TackTimeRecord, Exception> OnTackTimeError;

        /// <summary>
        /// Creates the repository and the data manager over the caller's IFreeSql, hands the caller a
        /// header to register its workflows on, then archives earlier days' records in the background
        /// (after the registration, since an archive's first line takes the registered step names).
        /// </summary>
        /// <returns>The archive's run.</returns>
        public static Task Start(IFreeSql freeSql, Action<ITackTimeHeader> register)
        {
            TackRepository = new FreeSqlRepository(freeSql);
            var data = new TackTimeDataManager(freeSql);
            Data = data;
            register(new TackTimeHeader(TackRepository));
            return Task.Run(() => data.OnTackTimeBackup(1000));
        }

        public static ITackTimeRow Row<TEnum>(TEnum action) where TEnum : Enum
        {
            return new TackTimeRow<TEnum>(TackRepository, action);
        }

        internal static void RaiseOnTackTimeRecord(TackTimeRecord record, string stepName)
        {
            OnTackTimeRecord?.Invoke(record, stepName);
        }

        internal static void RaiseOnTackTimeError(TackTimeRecord record, Exception exception)
        {
            OnTackTimeError?.Invoke(record, exception);
        }
    }
}
