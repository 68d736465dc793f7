/*
 * Tests the download against a local TCP server that answers each connection in turn with one
 * prepared raw HTTP reply. Each test builds its replies, runs Download, and then checks the saved
 * file together with the progress and retry events recorded in two lists. Putting a failing reply
 * ahead of a good one shows whether the download retried. Each test gets its own temporary
 * directory, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace JalreRio.Tests
{
    public class HttpClientDownloadWithProgressTests : IDisposable
    {
        // Answers each connection with the next reply: its bytes, then a close, or silence with
        // the connection left open.
        private sealed class Server : IDisposable
        {
            /// <summary>
            /// Port 0 lets the operating system pick a free port, which the constructor reads back
            /// to build Url.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Every accepted client is kept so that Dispose can close the ones left open by
            /// StayOpen replies.
            /// </summary>
            private readonly List<TcpClient> _clients = new List<TcpClient>();

            public Server(params (byte[] Bytes, bool StayOpen)[] replies)
            {
                _listener.Start();
                Url = string.Format("http://127.0.0.1:{0}/file", ((IPEndPoint)_listener.LocalEndpoint).Port);
                Serve(replies);
            }

            public string Url { get; }

            /// <summary>
            /// Runs in the background from the constructor. Because an async void method cannot be
            /// awaited, its errors are caught inside.
            /// </summary>
            private async void Serve((byte[] Bytes, bool StayOpen)[] replies)
            {
                try
                {
                    foreach (var reply in replies)
                    {
                        var client = await _listener.AcceptTcpClientAsync();
                        _clients.Add(client);
                        var stream = client.GetStream();
                        var buffer = new byte[4096];
                        var request = "";
                        int read;
                        // Reads only until the blank line that ends the request headers, or until
                        // the peer closes. The request itself is never inspected.
                        while (!request.Contains("\r\n\r\n") && (read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            request += Encoding.ASCII.GetString(buffer, 0, read);
                        await stream.WriteAsync(reply.Bytes, 0, reply.Bytes.Length);
                        // Closing ends the response. A StayOpen reply leaves the connection silent
                        // instead, so the client sees a stalled body.
                        if (!reply.StayOpen)
                            client.Close();
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped at the end of the test.
                }
            }

            public void Dispose()
            {
                // Stopping the listener makes a pending accept throw, which Serve's catch absorbs.
                _listener.Stop();
                foreach (var client in _clients)
                    client.Dispose();
            }
        }

        private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
        private readonly List<(long? Total, long Bytes, double? Percentage)> _reports = new List<(long?, long, double?)>();
        private readonly List<(int Attempt, int Maximum, string Reason)> _retries = new List<(int, int, string)>();

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        private string Destination
        {
            get { return Path.Combine(_directory, "file.bin"); }
        }

        private static byte[] Body(int size)
        {
            var body = new byte[size];
            // Seeding with the size makes the bytes repeatable for a given size.
            new Random(size).NextBytes(body);
            return body;
        }

        private static (byte[], bool) Reply(string head, byte[] body, bool stayOpen = false)
        {
            // The head must not end with CRLF. This line adds the Connection: close header and the
            // blank line that ends the headers.
            return (Encoding.ASCII.GetBytes(head + "\r\nConnection: close\r\n\r\n").Concat(body).ToArray(), stayOpen);
        }

        private static (byte[], bool) WholeFile(byte[] body)
        {
            return Reply(string.Format("HTTP/1.1 200 OK\r\nContent-Length: {0}", body.Length), body);
        }

        private async Task Download(params (byte[], bool)[] replies)
        {
            using (var server = new Server(replies))
            using (var download = new HttpClientDownloadWithProgress(server.Url, Destination))
            {
                download.ProgressChanged += (total, bytes, percentage) => _reports.Add((total, bytes, percentage));
                download.Retrying += (attempt, maximum, reason) => _retries.Add((attempt, maximum, reason));
                await download.StartDownload();
            }
        }

        [Fact]
        public async Task WholeDownloadReportsRisingProgressAndReplacesExistingFile()
        {
            var body = Body(2000000);
            // The stale file checks that the download overwrites the file rather than appending to
            // it.
            File.WriteAllText(Destination, "old");

            await Download(WholeFile(body));

            Assert.Equal(body, File.ReadAllBytes(Destination));
            Assert.True(_reports.Count > 1);
            // Every report except the last must carry the total and stay below 100%. Comparing the
            // percentages with their sorted order shows they never fall.
            var midway = _reports.Take(_reports.Count - 1).ToList();
            Assert.All(midway, report => Assert.True(report.Total == body.Length && report.Percentage < 100));
            Assert.Equal(midway.Select(report => report.Percentage).OrderBy(percentage => percentage), midway.Select(report => report.Percentage));
            Assert.Equal((body.Length, body.Length, 100), _reports.Last());
            // No leftover ".part" file may remain after success.
            Assert.Empty(Directory.GetFiles(_directory, "*.part"));
        }

        [Fact]
        public async Task ChunkedDownloadReportsNoTotalOrPercentage()
        {
            var body = Body(2000000);
            // Sends the body as one chunk, whose size is written in hex (2000000 is "1e8480"),
            // followed by the zero-size chunk that ends the body.
            var chunked = Encoding.ASCII.GetBytes(string.Format("{0:x}\r\n", body.Length)).Concat(body).Concat(Encoding.ASCII.GetBytes("\r\n0\r\n\r\n"));

            await Download(Reply("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked", chunked.ToArray()));

            Assert.Equal(body, File.ReadAllBytes(Destination));
            Assert.True(_reports.Count > 1);
            // Without a Content-Length, intermediate reports carry no total and no percentage.
            // Only the final one reports 100.
            Assert.All(_reports.Take(_reports.Count - 1), report => Assert.True(report.Total == null && report.Percentage == null));
            Assert.Equal((null, body.Length, 100), _reports.Last());
        }

        [Theory]
        [InlineData("HTTP/1.1 503 Service Unavailable\r\nContent-Length: 0", "", "HTTP 503 (Service Unavailable).")]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 1000", "only part", "Connection interrupted after 9 bytes.")]
        public async Task TransientFailureIsRetried(string head, string body, string reason)
        {
            var file = Body(1000);

            // The first reply fails. In the second case, "only part" is 9 bytes against a
            // Content-Length of 1000 before the close. The second connection then serves the whole
            // file.
            await Download(Reply(head, Encoding.ASCII.GetBytes(body)), WholeFile(file));

            Assert.Equal(file, File.ReadAllBytes(Destination));
            var retry = Assert.Single(_retries);
            // The one retry event announces attempt 2 of a maximum of 3.
            Assert.Equal((2, 3), (retry.Attempt, retry.Maximum));
            // StartsWith allows further detail after the expected reason.
            Assert.StartsWith(reason, retry.Reason);
        }

        [Fact]
        public async Task ThreeServerErrorsFailTheDownload()
        {
            var error = Reply("HTTP/1.1 500 Internal Server Error\r\nContent-Length: 0", new byte[0]);

            // Three failing replies use up all three attempts, with a retry event between each
            // pair.
            var exception = await Assert.ThrowsAsync<IOException>(() => Download(error, error, error));

            Assert.StartsWith("Download failed after 3 attempts.", exception.Message);
            Assert.Equal(2, _retries.Count);
            Assert.False(File.Exists(Destination));
        }

        [Theory]
        [InlineData("HTTP/1.1 404 Not Found\r\nContent-Length: 0", "", "HTTP 404 (Not Found).")]
        [InlineData("HTTP/1.1 206 Partial Content\r\nContent-Range: bytes 0-3/100\r\nContent-Length: 4", "part", "The server did not return a full file response.")]
        [InlineData("HTTP/1.1 200 OK", "no framing", "The server provided neither a file size nor chunked transfer framing.")]
        public async Task AnswerThatIsNotAWholeFileIsRefusedWithoutRetry(string head, string body, string message)
        {
            // A whole file waits behind the refused answer, so a wrong retry would write it.
            var exception = await Assert.ThrowsAsync<IOException>(() => Download(Reply(head, Encoding.ASCII.GetBytes(body)), WholeFile(Body(10))));

            // These answers are final. The cases are a 404, a 206 partial range, and a 200 that
            // has neither Content-Length nor chunked framing, so none is retried and no file is
            // created.
            Assert.Equal(message, exception.Message);
            Assert.Empty(_retries);
            Assert.False(File.Exists(Destination));
        }

        [Fact]
        public async Task StalledBodyIsRetriedAfterTheNetworkTimeout()
        {
            var file = Body(1000);

            // Sends 300 of the 1000 bytes and then holds the connection open without data. The
            // test waits out that stall until the retry fetches the whole file from the second
            // reply.
            await Download(Reply("HTTP/1.1 200 OK\r\nContent-Length: 1000", file.Take(300).ToArray(), true), WholeFile(file));

            Assert.Equal(file, File.ReadAllBytes(Destination));
            // The expected reason names the 45-second timeout and the 300 bytes already received.
            Assert.Equal("No download data arrived for 45 seconds after 300 bytes.", Assert.Single(_retries).Reason);
        }
    }
}
