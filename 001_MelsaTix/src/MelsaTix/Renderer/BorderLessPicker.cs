/*
 * Empty Picker subclass that adds no members, only a separate type.
 */
using Xamarin.Forms;

namespace MelsaTix.Renderer
{
    public class BorderlessPicker :Picker
    {
    }
}
