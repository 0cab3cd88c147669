// Stand-in for Unity's web requests (UnityEngine.Networking): file:// addresses are read and, for
// texture requests, decoded as PNG when the request is sent; there is no network, so any other
// address fails with a connection error.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        internal virtual void Received(byte[] bytes) { data = bytes; }
        internal virtual bool Accepts => true;
        public void Dispose() { }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private readonly bool _readable;
        public Texture2D texture { get; private set; }

        public DownloadHandlerTexture(bool readable) { _readable = readable; }

        internal override void Received(byte[] bytes)
        {
            base.Received(bytes);
            if (Png.TryDecode(bytes, out int w, out int h, out byte[] rgba))
            {
                texture = new Texture2D(w, h);
                texture.SetDecoded(w, h, rgba, true, _readable);
            }
        }

        internal override bool Accepts => texture != null;

        public static Texture2D GetContent(UnityWebRequest www)
        {
            if (!(www.downloadHandler is DownloadHandlerTexture handler)) throw new InvalidOperationException("The UnityWebRequest has no DownloadHandlerTexture.");
            return handler.texture;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone => result != Result.InProgress;

        public UnityWebRequest(string url) { this.url = url; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            Uri uri = Uri.TryCreate(url, UriKind.Absolute, out Uri u) ? u : null;
            if (uri == null || !uri.IsFile || !File.Exists(uri.LocalPath))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else
            {
                byte[] bytes = File.ReadAllBytes(uri.LocalPath);
                downloadHandler?.Received(bytes);
                bool ok = downloadHandler == null || downloadHandler.Accepts;
                result = ok ? Result.Success : Result.DataProcessingError;
                error = ok ? null : "Failed to decode the downloaded data";
            }
            op.isDone = true;
            return op;
        }

        public void Dispose() { downloadHandler?.Dispose(); }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri, bool nonReadable)
            => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerTexture(!nonReadable) };
    }
}
