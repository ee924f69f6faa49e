namespace Helpers.Classes
{
    /// <summary>
    /// A recording source that can be chosen for webcam movies.
    /// </summary>
    public class AudioInputDevice
    {
        /// <summary>The choice of no audio at all.</summary>
        public const string NoAudioId = "NoAudio";
    }
}
