/*
 * Carries a bar code value for a printer test, starting as an empty string.
 */
using DraviLin;
using DraviLin.DataStore;

namespace DraviLin.Model
{
    public class PrinterTest
    {
        public PrinterTest ()
        {
            BarCode = "";
        }
        public string BarCode { get; set;  }
    }
}
