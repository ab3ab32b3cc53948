/*
 * A selectable preset message with a numeric code; each ToggleSelected call flips its Selected
 * flag.
 */
namespace DraviLin.Model
{
    public class CannedDispatchMessage
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public bool Selected { get; set; }

        public void ToggleSelected()
        {
            Selected = !Selected;
        }
    }
}
