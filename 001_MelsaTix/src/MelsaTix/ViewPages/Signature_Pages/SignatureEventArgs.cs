/*
 * Carries a signature as raw bytes; the array reference is stored as passed, not copied.
 */
using Xamarin.Forms;


namespace MelsaTix.ViewPages.Signature_Pages
{
    public class SignatureEventArgs
    {
        public byte[] Signature { get; }

        public SignatureEventArgs(byte[] sig)
        {
            Signature = sig;
        }
    }
}
