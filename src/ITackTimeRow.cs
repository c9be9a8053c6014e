/*
 * One timed step: optionally attach info and a sequence, then Snap records it.
 */
namespace Garretor.Dispenser.TackTimes.Collector
{
    public interface ITackTimeRow
    {
        void Snap();
        ITackTimeRow Information<TInfo>(TInfo info) where TInfo : class, new();
        ITackTimeRow WorkFlowSeq(string sequence);
    }
}
