/*
 * Holds the single tag string, MelsaTix, that log calls can share.
 */
namespace DraviLin.Helpers
{
    public static class LOG
    {
        public const string TAG = "MelsaTix";
    }
}
