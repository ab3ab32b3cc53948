/*
 * Speaks text through Xamarin.Essentials TextToSpeech; SpeakAsync awaits it and, because of
 * ConfigureAwait(true), resumes on the captured context.
 */
using MelsaTix.DependencyService;
using Xamarin.Essentials;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(MelsaTix.Droid.DependencyServices.AndroidTextToSpeech))]
namespace MelsaTix.Droid.DependencyServices
{
    public class AndroidTextToSpeech : ITextToSpeechService
    {

        public async Task SpeakAsync(string text)
        {            
            await TextToSpeech.SpeakAsync(text).ConfigureAwait(true);           
        }
    }
}
