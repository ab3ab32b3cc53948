/*
 * Wraps a single string value read from a scanner.
 */
namespace DraviLin.Model
{
    public class ScannerValue
    {
        public string Value { get; set; }
        public ScannerValue()
        {
        }
    }
}
