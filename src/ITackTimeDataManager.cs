/*
 * Contract for the tack-time data side: an on/off switch, a step's time by enum value and
 * sequence, string-keyed cycle and trace tables, and a stored-record query by date and workflow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Garretor.Dispenser.TackTimes.Collector
{
    public interface ITackTimeDataManager
    {
        bool Enabled
        {
            get; set;
        }
        double TT<TEnum>(TEnum action, string workflowseq = "") where TEnum : System.Enum;
        Dictionary<string, List<KeyValuePair<int, double>>> CT();
        Dictionary<string, List<KeyValuePair<int, double[]>>> TT_Trace();
        Dictionary<string, double[]> CT_Trace();
        Task<DataTable> GetTackTimeRecords(DateTime dateTime, string workflow);
    }
}
