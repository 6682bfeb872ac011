/*
 * Plain GET downloads for the update feed, the update installer and the tools the setup steps
 * fetch. Fetch reads a small document into memory and Download streams a file to disk; both stop
 * as soon as the body grows past its limit and abort the request when the token is cancelled.
 * Which hosts and schemes are acceptable is decided by the callers, not here.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace TabletBridge
{
    internal static class UpdateTransfer
    {
        /// <summary>
        /// Returns the whole body; more than limit bytes throws InvalidDataException.
        /// </summary>
        public static byte[] Fetch(Uri uri, long limit, CancellationToken token)
        {
            using (var memory = new MemoryStream())
            {
                Transfer(uri, memory, limit, token);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Writes the body to path, replacing any file there; a body outside minBytes–maxBytes, a
        /// failure or a cancel leaves no file behind.
        /// </summary>
        public static void Download(Uri uri, string path, long minBytes, long maxBytes, CancellationToken token)
        {
            try
            {
                long total;
                using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    total = Transfer(uri, file, maxBytes, token);
                if (total < minBytes) throw new InvalidDataException("받은 파일의 크기가 올바르지 않습니다.");
            }
            catch
            {
                if (File.Exists(path)) File.Delete(path);
                throw;
            }
        }

        private static long Transfer(Uri uri, Stream target, long limit, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.UserAgent = "TabletBridge/" + typeof(UpdateTransfer).Assembly.GetName().Version.ToString(3);
            // Abort also ends a read that is already blocked, which a token check alone would not.
            using (token.Register(request.Abort))
            {
                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        // A declared length over the limit is refused before anything is read.
                        if (response.ContentLength > limit) throw new InvalidDataException("받을 파일이 허용된 크기보다 큽니다.");
                        using (var body = response.GetResponseStream())
                        {
                            var buffer = new byte[81920];
                            long total = 0;
                            int read;
                            while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                total += read;
                                if (total > limit) throw new InvalidDataException("받을 파일이 허용된 크기보다 큽니다.");
                                target.Write(buffer, 0, read);
                            }
                            token.ThrowIfCancellationRequested();
                            return total;
                        }
                    }
                }
                catch (WebException) when (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
                catch (IOException) when (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
            }
        }
    }
}
