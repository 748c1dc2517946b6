// Stand-in for Unity's VideoPlayer: keeps what is set; it is prepared once a url is set, and plays.
namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public class VideoPlayer : Behaviour
    {
        public VideoSource source;
        public VideoRenderMode renderMode;
        public VideoAudioOutputMode audioOutputMode;
        public string url = "";
        public RenderTexture targetTexture;

        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Unlike Unity, where preparing is asynchronous and Play prepares first, this stub
        /// prepares at once, and Play does nothing until Prepare runs.
        /// </summary>
        public void Prepare() => isPrepared = !string.IsNullOrEmpty(url);
        public void Play() => isPlaying = isPrepared;
        public void Stop() => isPlaying = isPrepared = false;

        internal override string Describe() => isPlaying ? $"playing={url}" : "stopped";
    }
}
