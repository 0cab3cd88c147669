// Stand-in for Unity's web requests (UnityEngine.Networking): only file: addresses, read when the
// request is sent; the operation completes on a later frame. A texture request makes a texture of
// the picture's size, as ImageConversion reads it.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public static class DownloadHandlerTexture
    {
        // The picture once the request has succeeded, otherwise null.
        public static Texture2D GetContent(UnityWebRequest www)
        {
            if (www.disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            return www.result == UnityWebRequest.Result.Success ? www.texture : null;
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal int sentIn;
        public override bool isDone => Time.frameCount > sentIn;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        private readonly Uri _uri;
        private UnityWebRequestAsyncOperation _op;
        private Result _outcome;
        internal Texture2D texture;
        internal bool disposed;

        internal UnityWebRequest(string url) { Uri.TryCreate(url, UriKind.Absolute, out _uri); }

        public Result result => _op != null && _op.isDone ? _outcome : Result.InProgress;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_uri == null || !_uri.IsFile || !File.Exists(_uri.LocalPath)) _outcome = Result.ConnectionError;
            else
            {
                texture = new Texture2D(2, 2);
                _outcome = texture.LoadImage(File.ReadAllBytes(_uri.LocalPath)) ? Result.Success : Result.DataProcessingError;
            }
            return _op = new UnityWebRequestAsyncOperation { sentIn = Time.frameCount };
        }

        public void Dispose() { disposed = true; }
    }

    public static class UnityWebRequestTexture
    {
        // nonReadable keeps no CPU copy of the pixels; this device keeps none either way.
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => new UnityWebRequest(uri);
    }
}
