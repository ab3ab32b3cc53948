/*
 * Reports the outcome of processing a scan: an error message, a not-found flag and an order to
 * navigate to, which starts null.
 */
using DraviLin;
using DraviLin.DataStore;

namespace DraviLin.Model
{
    public class ProcessScanResult
    {
        public string ErrorMessage { get; set; }
        public bool NotFound { get; set; }
        public Order NavigateTo { get; set; }

        public ProcessScanResult()
        {
            ErrorMessage = "";
            NavigateTo = null;
        }
    }
}
