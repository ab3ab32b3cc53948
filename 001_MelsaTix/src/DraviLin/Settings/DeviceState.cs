/*
 * Names whether the app runs in the background or the foreground.
 */
namespace DraviLin.Settings
{
    public enum DeviceState
    {
        BackGround,
        ForeGround
    }
}
