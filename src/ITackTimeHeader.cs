/*
 * Fluent registration: queue enum workflows with optional sequence suffixes, then Register them.
 */
namespace Garretor.Dispenser.TackTimes.Collector
{
    public interface ITackTimeHeader
    {
        ITackTimeHeader WorkFlow<TEnum>(string sequence = "") where TEnum : System.Enum;
        void Register();
    }
}
