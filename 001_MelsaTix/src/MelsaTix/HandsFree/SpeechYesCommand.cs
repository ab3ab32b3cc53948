/*
 * Names the action that a spoken yes confirms.
 */
namespace MelsaTix.HandsFree
{
    public enum SpeechYesCommand
    {
        ReadMessage,
        AcceptOrder,
        AcceptAllOrders,
        RejectOrder,
        ReadPickupAddress,
        ConfirmRecording,
        ReRecordMessage
    }
}
