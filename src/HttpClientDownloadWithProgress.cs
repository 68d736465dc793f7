/*
 * Downloads one URL to a file on disk, retrying transient failures up to three times and reporting
 * progress through events. StartDownload creates the HttpClient, requests headers only, sorts
 * status codes into retryable and final failures, and passes a good response to
 * DownloadFileFromHttpResponseMessage. That method streams the body into a randomly named .part
 * file beside the destination, then moves or replaces it into place. ProcessContentStream copies 8
 * KB buffers and checks the byte count against Content-Length, while ReadWithTimeout limits each
 * pending read to 45 seconds. Dispose releases the client that StartDownload created.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;


namespace JalreRio
{
    public class HttpClientDownloadWithProgress : IDisposable
    {
        /// <summary>
        /// Marks failures during the body transfer as retryable. Callers still see an IOException,
        /// but the retry filter can tell it apart from the plain IOExceptions thrown for final
        /// failures.
        /// </summary>
        private sealed class DownloadInterruptedException : IOException
        {
            public DownloadInterruptedException(string message, Exception innerException = null)
                : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Serves both as HttpClient.Timeout, which covers only the header phase because of
        /// ResponseHeadersRead, and as the idle limit for each body read.
        /// </summary>
        private static readonly TimeSpan NetworkTimeout = TimeSpan.FromSeconds(45);

        private readonly string _downloadUrl;
        private readonly string _destinationFilePath;
        private const int MaximumAttempts = 3;

        /// <summary>
        /// Created in StartDownload rather than the constructor, so Dispose must allow for null.
        /// </summary>
        private HttpClient _httpClient;

        public delegate void ProgressChangedHandler(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage);

        public event ProgressChangedHandler ProgressChanged;
        /// <summary>
        /// Arguments are the next attempt number, the maximum and the reason. After the first
        /// failure it fires as (2, 3, reason).
        /// </summary>
        public event Action<int, int, string> Retrying;

        public HttpClientDownloadWithProgress(string downloadUrl, string destinationFilePath)
        {
            _downloadUrl = downloadUrl;
            _destinationFilePath = destinationFilePath;
        }

        public async Task StartDownload()
        {
            _httpClient = new HttpClient { Timeout = NetworkTimeout };

            // Leaves only by break on success or by a throw. The delay grows with the attempt: 1 s
            // after the first failure, 2 s after the second, and the third failure throws.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    using (var response = await _httpClient.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        var statusCode = (int)response.StatusCode;
                        // These codes are thrown as HttpRequestException so the catch filter
                        // retries them. Other non-success codes become plain IOException and end
                        // the download at once.
                        if (statusCode == 408 || statusCode == 429 || statusCode >= 500)
                            throw new HttpRequestException(string.Format("HTTP {0} ({1}).", statusCode, response.ReasonPhrase));

                        if (!response.IsSuccessStatusCode)
                            throw new IOException(string.Format("HTTP {0} ({1}).", statusCode, response.ReasonPhrase));

                        await DownloadFileFromHttpResponseMessage(response);
                    }

                    break;
                }
                catch (Exception exception) when (exception is HttpRequestException ||
                                                  exception is TimeoutException ||
                                                  exception is TaskCanceledException ||
                                                  exception is DownloadInterruptedException)
                {
                    // Assumes a TaskCanceledException comes from the client's 45-second header
                    // timeout, since no token is passed.
                    var reason = exception is TaskCanceledException
                        ? "The server did not send response headers within 45 seconds."
                        : exception.Message;

                    if (attempt == MaximumAttempts)
                        throw new IOException(string.Format("Download failed after {0} attempts. {1}", attempt, reason), exception);

                    if (Retrying != null)
                        Retrying(attempt + 1, MaximumAttempts, reason);

                    await Task.Delay(TimeSpan.FromSeconds(attempt));
                }
            }
        }

        private async Task DownloadFileFromHttpResponseMessage(HttpResponseMessage response)
        {
            // A chunked response leaves expectedBytes null, which turns off every size check
            // further down.
            var usesChunkedFraming = response.Headers.TransferEncodingChunked == true;
            var expectedBytes = usesChunkedFraming ? null : response.Content.Headers.ContentLength;
            // Only a full 200 with no Content-Range is accepted, because the temporary file always
            // starts from zero bytes. This plain IOException is not retried.
            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentRange != null)
                throw new IOException("The server did not return a full file response.");

            if (expectedBytes == null && !usesChunkedFraming)
                throw new IOException("The server provided neither a file size nor chunked transfer framing.");

            var destinationPath = Path.GetFullPath(_destinationFilePath);
            // The temporary file sits in the destination's directory so the final Move or Replace
            // stays on one volume. The GUID name lets FileMode.CreateNew succeed.
            var temporaryPath = Path.Combine(
                Path.GetDirectoryName(destinationPath),
                Guid.NewGuid().ToString("N") + ".part");

            try
            {
                long bytesWritten;
                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    8192,
                    true))
                {
                    bytesWritten = await ProcessContentStream(expectedBytes, contentStream, fileStream, response);
                    await fileStream.FlushAsync();
                }

                // File.Replace needs an existing destination and File.Move fails if one exists,
                // hence the branch.
                if (File.Exists(destinationPath))
                    File.Replace(temporaryPath, destinationPath, null);
                else
                    File.Move(temporaryPath, destinationPath);

                // The 100% report comes only after the file is in place; reports during the copy
                // are capped at 99.
                if (ProgressChanged != null)
                    ProgressChanged(expectedBytes, bytesWritten, 100);
            }
            finally
            {
                // After a successful move the temporary file is already gone; after a failure this
                // removes the partial data. Each attempt starts a fresh file, so nothing is
                // resumed.
                File.Delete(temporaryPath);
            }
        }

        private async Task<long> ProcessContentStream(long? expectedBytes, Stream contentStream, Stream fileStream, HttpResponseMessage response)
        {
            var buffer = new byte[8192];
            var bytesWritten = 0L;
            var readCount = 0;
            int bytesRead;

            while ((bytesRead = await ReadWithTimeout(contentStream, buffer, response, bytesWritten)) != 0)
            {
                // Checks the remaining room before writing. With 10000 expected and 8192 written,
                // a 2000-byte read exceeds 1808 and throws a non-retryable IOException.
                if (expectedBytes != null && bytesRead > expectedBytes.Value - bytesWritten)
                    throw new IOException(string.Format("The download exceeded the expected size of {0} bytes.", expectedBytes));

                await fileStream.WriteAsync(buffer, 0, bytesRead);
                bytesWritten += bytesRead;
                readCount += 1;

                // Report progress every 100 buffers (~800 KB) to avoid a UI round-trip per 8 KB.
                if (expectedBytes.HasValue)
                {
                    // Skipped once all bytes are in, so 100 is reported only once, after the move.
                    if (readCount % 100 == 0 && bytesWritten < expectedBytes.Value)
                        TriggerProgressChanged(expectedBytes, bytesWritten);
                }
                else if (readCount % 100 == 0)
                {
                    TriggerProgressChanged(null, bytesWritten);
                }
            }

            // A short body, for example 5000 of 10000 bytes, is treated as an interrupted
            // connection and retried.
            if (expectedBytes != null && bytesWritten != expectedBytes.Value)
                throw new DownloadInterruptedException(
                    string.Format("Incomplete download: received {0} of {1} bytes.", bytesWritten, expectedBytes));

            return bytesWritten;
        }

        private static async Task<int> ReadWithTimeout(Stream stream, byte[] buffer, HttpResponseMessage response, long bytesWritten)
        {
            using (var timer = new CancellationTokenSource())
            {
                try
                {
                    // If the read finished at once, no timer is started.
                    var read = stream.ReadAsync(buffer, 0, buffer.Length);
                    if (read.IsCompleted)
                        return await read;

                    var timeout = Task.Delay(NetworkTimeout, timer.Token);
                    if (await Task.WhenAny(read, timeout) == timeout && !read.IsCompleted)
                    {
                        // The abandoned read may fault later, so this continuation observes its
                        // exception and keeps it from going unobserved.
                        read.ContinueWith(
                            failedRead => { var ignored = failedRead.Exception; },
                            CancellationToken.None,
                            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                            TaskScheduler.Default);
                        // Disposing the response closes the connection, which ends the abandoned
                        // read.
                        response.Dispose();
                        // The catch filter below does not match TimeoutException, so it reaches
                        // StartDownload unchanged and is retried there.
                        throw new TimeoutException(
                            string.Format("No download data arrived for 45 seconds after {0} bytes.", bytesWritten));
                    }
                    return await read;
                }
                catch (Exception exception) when (exception is IOException || exception is WebException)
                {
                    throw new DownloadInterruptedException(
                        string.Format("Connection interrupted after {0} bytes. {1}", bytesWritten, exception.Message), exception);
                }
                finally
                {
                    // Cancels the delay so its timer does not keep running after the read has won
                    // the race.
                    timer.Cancel();
                }
            }
        }

        private void TriggerProgressChanged(long? totalDownloadSize, long totalBytesRead)
        {
            if (ProgressChanged == null)
                return;

            double? progressPercentage = null;
            if (totalDownloadSize.HasValue)
                progressPercentage = Math.Min(99, Math.Floor((totalBytesRead / (double)totalDownloadSize.Value) * 100));

            ProgressChanged(totalDownloadSize, totalBytesRead, progressPercentage);
        }

        public void Dispose()
        {
            // Null when StartDownload was never called.
            if (_httpClient != null) _httpClient.Dispose();
        }
    }
}
