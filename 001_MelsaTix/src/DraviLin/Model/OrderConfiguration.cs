/*
 * Fixed integer codes for add-on scan handling: None is 0, Prompt is 1, NoPrompt is 2.
 */
using System.Runtime.CompilerServices;

namespace DraviLin.Model
{
    public static class AddOnScanRules
    {
        public static int None { get { return 0; } }
        public static int Prompt { get { return 1; } }
        public static int NoPrompt { get { return 2; } }
    }
}
