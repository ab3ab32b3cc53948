/*
 * Lets callers start and stop speech listening, check support, and read the last listen time and
 * Words.
 */
using System;

namespace MelsaTix.DependencyService
{
    /// <summary>
    /// Speech recognition listener.
    /// </summary>
    public interface ISpeechListener
    {
        bool IsSpeechRecognitionSupported { get; }

        DateTime LastListened { get; }

        /// <summary>
        /// A settable property, not an event, so assigning a handler replaces any earlier one.
        /// </summary>
        EventHandler<string> GotResults { get; set; }

        string Words { get; set; }

        void StartListening();

        void StopListening();
    }
}
