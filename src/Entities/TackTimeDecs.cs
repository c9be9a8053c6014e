namespace Garretor.Dispenser.TackTimes.Entities
{
    /// <summary>
    /// One registered step of a workflow.
    /// </summary>
    public class TackTimeDecs
    {
        public long Id { get; set; }
        public int ActionID { get; set; }
        public string ActionName { get; set; }
        public string WorkFlow { get; set; }
        public string Description { get; set; }
    }
}
