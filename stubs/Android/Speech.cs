// Stand-in for Mono.Android's Android.Speech (SpeechRecognizer, RecognizerIntent, the recognition listener) and the
// Android.Speech.Tts types the head names. The microphone is a device whose recognised words a test or the example
// supplies: a recogniser that is listening hears the next utterance; one supplied while none listens waits for the
// next StartListening. As on Android, the listener is called back on another thread: OnReadyForSpeech after
// StartListening, then OnBeginningOfSpeech, OnEndOfSpeech and OnResults (or OnError) for the utterance.
// Spoken text (Xamarin.Essentials' TextToSpeech, which the head uses) is kept by the Plugins stand-in.
//
// Stub-only API (for tests and the example):
//   AndroidHost.SupplyRecognisedWords(params matches)   one utterance: its candidate texts, best first.
//   AndroidHost.SupplySpeechError(error)                one utterance that fails (e.g. SpeechRecognizerError.SpeechTimeout).
//   AndroidHost.IsListening                             whether a recogniser is listening now.
//   AndroidHost.SpeechRecognitionAvailable              SpeechRecognizer.IsRecognitionAvailable (true unless set).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Speech;

namespace Android.Speech
{
    public enum SpeechRecognizerError
    {
        SpeechTimeout = 6
    }

    public interface IRecognitionListener : IJavaObject
    {
        void OnBeginningOfSpeech();

        void OnBufferReceived(byte[] buffer);

        void OnEndOfSpeech();

        void OnError([GeneratedEnum] SpeechRecognizerError error);

        void OnEvent(int eventType, Bundle @params);

        void OnPartialResults(Bundle partialResults);

        void OnReadyForSpeech(Bundle @params);

        void OnResults(Bundle results);

        void OnRmsChanged(float rmsdB);
    }

    public static class RecognizerIntent
    {
        public const string ActionRecognizeSpeech = "android.speech.action.RECOGNIZE_SPEECH";
        public const string ExtraLanguage = "android.speech.extra.LANGUAGE";
        public const string ExtraLanguageModel = "android.speech.extra.LANGUAGE_MODEL";
        public const string LanguageModelFreeForm = "free_form";
        public const string ExtraPreferOffline = "android.speech.extra.PREFER_OFFLINE";
        public const string ExtraMaxResults = "android.speech.extra.MAX_RESULTS";
    }

    public class SpeechRecognizer : Java.Lang.Object
    {
        public const string ResultsRecognition = "results_recognition";

        SpeechRecognizer()
        {
        }

        internal IRecognitionListener Listener { get; private set; }

        // The callbacks run one after the other, in this chain.
        internal Task Events { get; set; } = Task.CompletedTask;

        public static bool IsRecognitionAvailable(Context context)
        {
            return AndroidHost.SpeechRecognitionAvailable;
        }

        public static SpeechRecognizer CreateSpeechRecognizer(Context context)
        {
            return new SpeechRecognizer();
        }

        public void SetRecognitionListener(IRecognitionListener listener)
        {
            Listener = listener;
        }

        public void StartListening(Intent recognizerIntent)
        {
            AndroidHost.StartListening(this);
        }

        public void StopListening()
        {
            AndroidHost.StopListening(this);
        }

        public void Destroy()
        {
            AndroidHost.StopListening(this);
            Listener = null;
        }
    }
}

namespace Android.Speech.Tts
{
    public enum OperationResult
    {
        Success = 0
    }

    public class TextToSpeech : Java.Lang.Object
    {
        TextToSpeech()
        {
        }

        public interface IOnInitListener : IJavaObject
        {
            void OnInit([GeneratedEnum] OperationResult status);
        }
    }
}

namespace Android
{
    public static partial class AndroidHost
    {
        static readonly object speechGate = new object();
        static readonly Queue<Utterance> utterances = new Queue<Utterance>();
        static SpeechRecognizer listening;

        sealed class Utterance
        {
            public string[] Matches;
            public SpeechRecognizerError? Error;
        }

        public static bool SpeechRecognitionAvailable { get; set; } = true;

        public static bool IsListening
        {
            get { lock (speechGate) { return listening != null; } }
        }

        public static void SupplyRecognisedWords(params string[] matches)
        {
            Hear(new Utterance { Matches = matches });
        }

        public static void SupplySpeechError(SpeechRecognizerError error)
        {
            Hear(new Utterance { Error = error });
        }

        static void Hear(Utterance utterance)
        {
            SpeechRecognizer recognizer;
            lock (speechGate)
            {
                recognizer = listening;
                if (recognizer == null)
                {
                    utterances.Enqueue(utterance);
                    return;
                }
                listening = null;
                Then(recognizer, () => Deliver(recognizer, utterance));
            }
        }

        internal static void StartListening(SpeechRecognizer recognizer)
        {
            Utterance next = null;
            lock (speechGate)
            {
                if (utterances.Count > 0)
                {
                    next = utterances.Dequeue();
                }
                else
                {
                    listening = recognizer;
                }
                Then(recognizer, () =>
                {
                    recognizer.Listener?.OnReadyForSpeech(new Bundle());
                    if (next != null)
                    {
                        Deliver(recognizer, next);
                    }
                });
            }
        }

        // Called with speechGate held. An exception from the app's listener is written out as Android's crash log.
        static void Then(SpeechRecognizer recognizer, Action callback)
        {
            recognizer.Events = recognizer.Events.ContinueWith(_ =>
            {
                try
                {
                    callback();
                }
                catch (Exception ex)
                {
                    Android.Util.Log.Error("AndroidRuntime", "FATAL EXCEPTION in a speech callback: " + ex);
                }
            }, TaskScheduler.Default);
        }

        internal static void StopListening(SpeechRecognizer recognizer)
        {
            lock (speechGate)
            {
                if (listening == recognizer)
                {
                    listening = null;
                }
            }
        }

        static void Deliver(SpeechRecognizer recognizer, Utterance utterance)
        {
            var listener = recognizer.Listener;
            if (listener == null)
            {
                return;
            }
            if (utterance.Error != null)
            {
                listener.OnError(utterance.Error.Value);
                return;
            }
            listener.OnBeginningOfSpeech();
            listener.OnEndOfSpeech();
            var results = new Bundle();
            results.PutStringArrayList(SpeechRecognizer.ResultsRecognition, new List<string>(utterance.Matches));
            listener.OnResults(results);
        }

        static void ResetSpeech()
        {
            lock (speechGate)
            {
                utterances.Clear();
                listening = null;
            }
            SpeechRecognitionAvailable = true;
        }
    }
}
