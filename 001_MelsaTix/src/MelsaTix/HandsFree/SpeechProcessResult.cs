/*
 * Possible outcomes of handling recognised speech.
 */
namespace MelsaTix.HandsFree
{
    public enum SpeechProcessResult
    {
        Ignored,
        InProgress,
        ProcessCurrent,
        ProcessAll,
        ProcessOrders
    }
}
