/*
 * Empty Button subclass that adds no members, only a separate type.
 */
using MelsaTix.Renderer;
using Xamarin.Forms;

namespace MelsaTix.Renderer
{
    public class BorderLessButton : Button
    {

    }
}
