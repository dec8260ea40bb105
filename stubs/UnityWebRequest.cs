// Stands in for UnityEngine.Networking's audio download: the request reads the file behind a file
// URI and succeeds when its first bytes are those of the audio type. Nothing is decoded.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, audioType);
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            Success,
            ConnectionError,
            DataProcessingError
        }

        private readonly string _uri;
        private readonly AudioType _audioType;

        public DownloadHandlerAudioClip downloadHandler = new DownloadHandlerAudioClip();
        public Result result;
        public string error;

        public UnityWebRequest(string uri, AudioType audioType)
        {
            _uri = uri;
            _audioType = audioType;
        }

        // The file is read at once; the caller's coroutine resumes on the next frame.
        public object SendWebRequest()
        {
            byte[] head;
            try
            {
                head = File.ReadAllBytes(new Uri(_uri).LocalPath).Take(12).ToArray();
            }
            catch (IOException e)
            {
                result = Result.ConnectionError;
                error = e.Message;
                return null;
            }

            string text = Encoding.ASCII.GetString(head);
            bool valid = _audioType == AudioType.OGGVORBIS ? text.StartsWith("OggS")
                : _audioType == AudioType.WAV ? text.StartsWith("RIFF") && text.Length == 12 && text.EndsWith("WAVE")
                : text.StartsWith("ID3") || (head.Length > 1 && head[0] == 0xFF && (head[1] & 0xE0) == 0xE0);
            result = valid ? Result.Success : Result.DataProcessingError;
            error = valid ? null : "Not " + _audioType + " audio data";
            return null;
        }

        public void Dispose()
        {
        }
    }

    public class DownloadHandlerAudioClip
    {
        public bool streamAudio;

        public static AudioClip GetContent(UnityWebRequest request)
        {
            return new AudioClip();
        }
    }
}
