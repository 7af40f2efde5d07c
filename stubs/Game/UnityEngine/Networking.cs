// Stand-in for the game's engine (Unity): web requests for audio clips that read file:// addresses and finish on the next frame.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip Clip;

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.Clip;
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>The audio type is a hint only: the clip is read by the file's own header, as the audio decoder does.</summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new(uri) { downloadHandler = new DownloadHandlerAudioClip() };
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string url;
        private int sentFrame = -1;
        private bool aborted;
        private Result outcome = Result.InProgress;

        internal UnityWebRequest(string url) => this.url = url;

        public DownloadHandler downloadHandler { get; internal set; }
        public string error { get; private set; }

        /// <summary>Done from the frame after it was sent, or when aborted.</summary>
        public bool isDone => aborted || sentFrame >= 0 && Time.frameCount > sentFrame;
        public Result result => isDone ? outcome : Result.InProgress;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        /// <summary>
        /// Returns nothing in this stub, unlike Unity, which returns an asynchronous operation to
        /// yield on; the file is read at once here, yet isDone stays false until a later frame.
        /// </summary>
        public void SendWebRequest()
        {
            sentFrame = Time.frameCount;
            byte[] bytes;
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile)
                {
                    Fail(Result.ConnectionError, "Cannot connect to destination host");
                    return;
                }
                bytes = File.ReadAllBytes(uri.LocalPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UriFormatException)
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host: " + ex.Message);
                return;
            }
            var clip = AudioClip.FromFile(bytes);
            if (clip is null)
            {
                Fail(Result.DataProcessingError, "Unable to decode the audio data");
                return;
            }
            ((DownloadHandlerAudioClip)downloadHandler).Clip = clip;
            outcome = Result.Success;
        }

        private void Fail(Result kind, string message)
        {
            outcome = kind;
            error = message;
        }

        public void Abort()
        {
            if (isDone)
                return;
            aborted = true;
            Fail(Result.ConnectionError, "Request aborted");
        }

        /// <summary>Nothing native to release.</summary>
        public void Dispose() { }
    }
}
