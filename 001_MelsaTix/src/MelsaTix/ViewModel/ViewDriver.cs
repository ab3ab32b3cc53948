/*
 * Choice of primary, secondary or both drivers; Both is zero and so the default.
 */
namespace MelsaTix.ViewModel
{
    public enum ViewDriver
    {
        Both,
        Primary,
        Secondary
    }
}
