/*
 * Wraps the Android speech recognizer for shared code. The constructor checks that recognition is
 * available and checks permission asynchronously. StartListening builds a fresh recognizer and
 * intent for each session, and the callbacks pass the first recognized phrase, partial or final,
 * or an error text to GotResults. Before GotResults is raised, the recognizer is always stopped
 * and destroyed, so the caller must call StartListening again for the next phrase. LastListened
 * records when a session last started.
 */
using Android.Content;
using Android.OS;
using Android.Speech;
using MelsaTix.DependencyService;
using System;
using Xamarin.Essentials;
using Android.Speech.Tts;
using Java.Util;
using Rg.Plugins.Popup.Events;
using Android.Util;
using Android.App;
using Plugin.Permissions.Abstractions;
using TextToSpeech = Android.Speech.Tts.TextToSpeech;
using PermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus;

[assembly: Xamarin.Forms.Dependency(typeof(MelsaTix.Droid.DependencyServices.SpeechListener))]
namespace MelsaTix.Droid.DependencyServices
{
    public class SpeechListener : Java.Lang.Object, IRecognitionListener , TextToSpeech.IOnInitListener , ISpeechListener
    {

        private SpeechRecognizer _speech;
        private Intent _speechIntent;
        private Context _context;
        private bool isSpeechRecognitionSupported;
        /// <summary>
        /// Starts true and is set false only when the constructor's permission check finishes with
        /// a denial, so listening can begin before that check completes.
        /// </summary>
        bool hasPermissions = true;
        public string Words { get; set; }
        /// <summary>
        /// Until the first StartListening, LastListened returns 1 January of the year in which this
        /// object was created.
        /// </summary>
        DateTime lastListened = new DateTime(DateTime.Now.Year, 1, 1);


        public SpeechListener()
        {
            // Recognizers are later created with this activity context. The constructor throws
            // when the device has no recognition service.
            _context = Platform.CurrentActivity;
            Words = "";
            isSpeechRecognitionSupported = SpeechRecognizer.IsRecognitionAvailable(_context);
            if (isSpeechRecognitionSupported)
            {
                // An exception thrown in this continuation faults the continuation task, not the
                // constructor; callers see the denial through IsSpeechRecognitionSupported.
                ISpeechExtensions.CheckPermissions(this).ContinueWith((perm => {
                    hasPermissions = true;
                    if (perm.Result != PermissionStatus.Granted)
                    {
                        hasPermissions = false;
                        throw new System.ApplicationException("SpeechListener: Speech permissions are denied and hands free will not work");
                    }
                }));
            }
            else
                throw new System.ApplicationException("SpeechListener: Device does not support speech recognition and hands free will not work");
        }

        private void setIntentAndListener()
        {                                      
            // Each session gets a new recognizer and intent that request the free-form language
            // model, the default locale and a single result.
            _speech = SpeechRecognizer.CreateSpeechRecognizer(_context);                        
            _speech.SetRecognitionListener(this);
            _speechIntent = new Intent(RecognizerIntent.ActionRecognizeSpeech);
            _speechIntent.PutExtra(RecognizerIntent.ExtraLanguage, Java.Util.Locale.Default);
            _speechIntent.PutExtra(RecognizerIntent.ExtraLanguageModel, RecognizerIntent.LanguageModelFreeForm);
            _speechIntent.PutExtra(RecognizerIntent.ActionRecognizeSpeech, RecognizerIntent.ExtraPreferOffline);
            // Asks the recognizer to treat 1500 ms of silence as the end of input and to listen
            // for at least 5000 ms.
            _speechIntent.PutExtra("android.speech.extras.SPEECH_INPUT_COMPLETE_SILENCE_LENGTH_MILLIS", 1500);
            _speechIntent.PutExtra("android.speech.extras.SPEECH_INPUT_POSSIBLY_COMPLETE_SILENCE_LENGTH_MILLIS", 1500);
            _speechIntent.PutExtra("android.speech.extras.SPEECH_INPUT_MINIMUM_LENGTH_MILLIS", 5000);
            _speechIntent.PutExtra(RecognizerIntent.ExtraMaxResults, 1);                   
        }
        public bool IsSpeechRecognitionSupported
        {
            get { return isSpeechRecognitionSupported && hasPermissions; }
        }

        public DateTime LastListened
        {
            get { return lastListened; }
        }
        public EventHandler<string> GotResults
        {
            get; set;
        }
               
        public void StartListening()
        { 
            Words = ""; 
            if (isSpeechRecognitionSupported && hasPermissions)
            {
                Console.WriteLine("SpeechListener Start Listening");               
                // A recognizer left over from an earlier session is destroyed before a new one
                // replaces it.
                if (_speech != null)
                {
                    _speech.Destroy();
                    _speechIntent.Dispose();
                }
                setIntentAndListener();
                _speech.StartListening(_speechIntent);
                lastListened = DateTime.Now;
            }
        }

        public void StopListening()
        {
            Console.WriteLine("SpeechListener Stop Listening");
            // Setting _speech to null lets the next StartListening skip its own cleanup. OnError
            // and both result callbacks end a session through here.
            _speech.StopListening();
            _speech.Destroy();
            _speech = null;
            _speechIntent.Dispose();
           
        }

        public void OnBeginningOfSpeech()
        {           
        }

        public void OnBufferReceived(byte[] buffer)
        {            
        }

        public void OnEndOfSpeech()
        {
            Android.Util.Log.Debug(nameof(SpeechListener), "SpeechListener: End Of Speech");
        }

        public void OnError(
            [Android.Runtime.GeneratedEnum] SpeechRecognizerError error)
        {
            StopListening();
            // GotResults carries errors as strings too. A timeout arrives as the fixed text
            // "speech.timeout", and any other error as "SpeechListener:" plus the enum name, for
            // example "SpeechListener:NoMatch".
            if(error == SpeechRecognizerError.SpeechTimeout)
            { 
                GotResults?.Invoke(this, "speech.timeout");
            }
            else
            { 
                Android.Util.Log.Debug(nameof(SpeechListener), error.ToString());
                GotResults?.Invoke(this, "SpeechListener:" + error.ToString());
            }
        }

        public void OnEvent(int eventType, Bundle @params)
        {        
        }

        public void OnPartialResults(Bundle partialResults)
        {
            Android.Util.Log.Debug(nameof(SpeechListener), "OnPartialResults: ");
            var matches = partialResults.GetStringArrayList(SpeechRecognizer.ResultsRecognition);            
            // The first partial match ends the session at once, so GotResults may receive only the
            // start of a longer phrase.
            if (matches.Count > 0)
            {
                Words = matches[0];
                Android.Util.Log.Debug(nameof(SpeechListener), Words);
                StopListening();                
                GotResults?.Invoke(this, Words);
            }
        }

        public void OnReadyForSpeech(Bundle @params)
        {
            Android.Util.Log.Debug(nameof(SpeechListener), "Ready For Speech");
        }

        public void OnResults(Bundle results)
        {         
            Android.Util.Log.Debug(nameof(SpeechListener), "OnResults");
            var matches = results.GetStringArrayList(SpeechRecognizer.ResultsRecognition);
            // A null list yields the literal text "Null" and an empty list an empty string;
            // otherwise the first and only requested match is used.
            if (matches == null )
                Words = "Null";
            else if (matches.Count != 0)
                Words = matches[0];
            else
                Words = "";
            StopListening();
            GotResults?.Invoke(this, Words);
        }

        public void OnRmsChanged(float rmsdB) //rms is the sound level
        {
        }

        public void OnInit([Android.Runtime.GeneratedEnum] OperationResult status)
        {           
        }
    }
}
