using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace Pribedex.Core
{
    /// <summary>
    /// Downloads over HTTP and opens links.
    /// </summary>
    public static class Web
    {
        /// <summary>
        /// Whether the text is an http, https or ftp URL rather than a file path.
        /// </summary>
        public static bool IsUrl(string text)
        {
            Uri uri;
            return Uri.TryCreate(text, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFtp);
        }

        /// <summary>
        /// Opens a link with the shell.
        /// </summary>
        public static void OpenUrl(string url)
        {
            Process.Start(url);
        }

        /// <summary>
        /// Downloads a file.
        /// </summary>
        /// <param name="url">
        /// The URL.
        /// </param>
        /// <param name="destination">
        /// The file to write.
        /// </param>
        /// <param name="progress">
        /// Called with the bytes read so far and the total, which is -1 when unknown.
        /// </param>
        public static void DownloadFile(string url, string destination, Action<long, long> progress)
        {
            using (var response = WebRequest.Create(url).GetResponse())
            using (var input = response.GetResponseStream())
            using (var output = File.Create(destination))
            {
                var total = response.ContentLength;
                var buffer = new byte[81920];
                long current = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    current += read;
                    progress(current, total);
                }
            }
        }

        /// <summary>
        /// Fetches a text; a failure throws.
        /// </summary>
        public static string FetchString(string url)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return client.DownloadString(url);
            }
        }

        /// <summary>
        /// Fetches a text; a failure is returned, not thrown.
        /// </summary>
        /// <param name="url">
        /// The URL.
        /// </param>
        /// <param name="encoding">
        /// The text's encoding; null means UTF-8.
        /// </param>
        /// <returns>
        /// The text, empty on failure, and the failure.
        /// </returns>
        public static FetchStringResult FetchStringAdvanced(string url, Encoding encoding)
        {
            try
            {
                using (var client = new WebClient { Encoding = encoding ?? Encoding.UTF8 })
                {
                    return new FetchStringResult(client.DownloadString(url), null);
                }
            }
            catch (Exception e)
            {
                return new FetchStringResult(string.Empty, e);
            }
        }

        /// <summary>
        /// The body of a server's response, such as its error page.
        /// </summary>
        public static string GetResponseFromServer(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The text fetched and the failure, if any.
        /// </summary>
        public class FetchStringResult
        {
            public FetchStringResult(string text, Exception error)
            {
                this.Text = text;
                this.Error = error;
            }

            /// <summary>
            /// Gets the text.
            /// </summary>
            public string Text { get; }

            /// <summary>
            /// Gets the failure, or null.
            /// </summary>
            public Exception Error { get; }
        }
    }
}
