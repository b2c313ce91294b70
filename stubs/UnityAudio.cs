// Stand-in for the Unity engine's audio and web requests (UnityEngine, UnityEngine.Networking):
// a file:// request reads the file, the audio clip is decoded with the NLayer package, and an
// audio source plays for the clip's length in frame time. No sound is made.
using System;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, ACC, AIFF, IT, MOD, MPEG, OGGVORBIS, S3M, WAV, XM }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _time;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public bool isPlaying => _playing;
        public void Play() { _playing = clip != null; _time = 0f; }
        public void Stop() { _playing = false; }

        private void Update()
        {
            if (!_playing) return;
            _time += Time.deltaTime;
            // The play position wraps while looping.
            if (loop && clip != null && clip.length > 0f) _time %= clip.length;
            // Without loop the track ends after the clip's length.
            if (!loop && clip != null && _time >= clip.length) _playing = false;
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        internal byte[] data;
        internal UnityWebRequest(string url) { this.url = url; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                data = File.ReadAllBytes(new Uri(url).LocalPath);
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = "Cannot read " + url + ": " + e.Message;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { data = null; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        // Decodes the whole file; the length in seconds comes from the decoded samples.
        public static AudioClip GetContent(UnityWebRequest request)
        {
            long samples = 0;
            int rate, channels;
            using (var mpeg = new NLayer.MpegFile(new MemoryStream(request.data ?? new byte[0])))
            {
                var buffer = new float[4096];
                int n;
                while ((n = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0) samples += n;
                rate = mpeg.SampleRate;
                channels = mpeg.Channels;
            }
            if (samples == 0 || rate <= 0 || channels <= 0)
                throw new InvalidDataException("not MPEG audio: " + request.url);
            return new AudioClip { name = Path.GetFileName(request.url), length = (float)samples / channels / rate };
        }
    }
}
