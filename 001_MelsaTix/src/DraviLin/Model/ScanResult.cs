/*
 * Returns scanned data with an error message and a UseIntent flag; both strings start empty.
 */
using DraviLin;
using DraviLin.DataStore;

namespace DraviLin.Model
{
    public class ScanResult
    {
        public string ErrorMessage { get; set; }
        public string ScanData { get; set; }
        public bool UseIntent { get; set; }

        public ScanResult()
        {
            ErrorMessage = "";
            this.ScanData = "";
        }
    }
}
