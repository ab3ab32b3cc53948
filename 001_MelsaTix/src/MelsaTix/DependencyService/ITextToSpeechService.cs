using System.Threading.Tasks;

namespace MelsaTix.DependencyService
{
    /// <summary>
    /// Text to speech service.
    /// </summary>
    public interface ITextToSpeechService
    {
        Task SpeakAsync(string text);
    }
}
