/*
 * Downloads the URL in the first argument to the file named by the second and prints each progress
 * report and retry to standard output. Exit code 2 means the argument count was wrong, 1 means the
 * download threw an IOException, and 0 means success. Any other exception is not caught and ends
 * the program.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace JalreRio
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- URL FILE");
                return 2;
            }

            using (var download = new HttpClientDownloadWithProgress(args[0], args[1]))
            {
                // The size and percentage are nullable, so each missing part is dropped from the
                // line: "Downloaded 500 bytes" when neither is known, "Downloaded 500 bytes of
                // 1000 (50%)" when both are.
                download.ProgressChanged += (totalFileSize, totalBytesDownloaded, progressPercentage) =>
                    Console.WriteLine(string.Format(
                        "Downloaded {0}{1} bytes{2}",
                        totalBytesDownloaded,
                        totalFileSize.HasValue ? string.Format(" of {0}", totalFileSize) : "",
                        progressPercentage.HasValue ? string.Format(" ({0}%)", progressPercentage) : ""));
                download.Retrying += (attempt, maximumAttempts, reason) =>
                    Console.WriteLine(string.Format("Retrying (attempt {0} of {1}): {2}", attempt, maximumAttempts, reason));

                try
                {
                    await download.StartDownload();
                }
                catch (IOException exception)
                {
                    Console.Error.WriteLine(exception.Message);
                    return 1;
                }
            }

            Console.WriteLine(string.Format("Saved {0}", args[1]));
            return 0;
        }
    }
}
