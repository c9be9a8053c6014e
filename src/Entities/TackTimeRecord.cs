using System;

namespace Garretor.Dispenser.TackTimes.Entities
{
    /// <summary>
    /// One snapped step; Id is assigned by the database in insert order.
    /// </summary>
    public class TackTimeRecord
    {
        public long Id { get; set; }
        public int ActionID { get; set; }
        public string WorkFlow { get; set; }
        public DateTime TriggerTime { get; set; }
        public string Information { get; set; }
    }
}
