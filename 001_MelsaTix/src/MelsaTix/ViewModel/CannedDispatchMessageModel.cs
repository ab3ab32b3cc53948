/*
 * Wraps a canned dispatch message for binding, copying its Message and Selected values and adding
 * a command that runs the inherited ToggleSelected.
 */
using DraviLin.Services;
using DraviLin.DataStore;

using System.Windows.Input;
using Xamarin.Forms;

namespace MelsaTix.ViewModel
{
    public class CannedDispatchMessageModel : DraviLin.Model.CannedDispatchMessage
    {
        public ICommand ToggleSelectedCommand;
        public CannedDispatchMessageModel(DraviLin.Model.CannedDispatchMessage msg)
        {
            this.Message = msg.Message;
            this.Selected = msg.Selected;
            ToggleSelectedCommand = new Command(ToggleSelected);
        }
    }
}
