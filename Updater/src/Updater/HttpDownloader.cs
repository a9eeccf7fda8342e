/*
 * Downloads an update manifest as text and update files to disk through one shared HttpClient,
 * giving each request up to three attempts with delays of 1 s and then 2 s between them. Manifest
 * failures end in an empty string rather than an exception. File failures delete the partial file
 * and end in false. Both methods are static and rely on the client set up once by the static
 * constructor.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Core.Data;
using Core.Utils;

namespace Updater
{
    public class HttpDownloader
    {
        /// <summary>
        /// Shared by every call and created once by the static constructor before first use.
        /// </summary>
        private static readonly HttpClient _client;

        static HttpDownloader()
        {
            // This setting is process-wide, not limited to this class.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
            _client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        }

        public static async Task<string> DownloadManifestAsync(string manifestUrl)
        {
            int maxRetries = 3;
            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    return await _client.GetStringAsync(manifestUrl);
                }
                catch (Exception ex)
                {
                    AppLogger.Info($"Manifest download attempt {attempt + 1} failed: {ex.Message}");
                    if (attempt == maxRetries - 1) return string.Empty;
                    // Attempt 0 waits 1000 ms and attempt 1 waits 2000 ms. Attempt 2 returns above
                    // before any delay.
                    await Task.Delay(1000 * (int)Math.Pow(2, attempt)); // Exponential backoff
                }
            }

            // Needed so every code path returns; the last attempt already returns inside the
            // catch.
            return string.Empty;
        }

        public static async Task<bool> DownloadFileAsync(string url, string destinationPath, Action<long>? onProgress = null)
        {
            int maxRetries = 3;
            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // in 8 KB chunks instead of being buffered whole.
                    using var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    using var stream = await response.Content.ReadAsStreamAsync();
                    // FileMode.Create truncates any existing file, so a retry starts from an empty
                    // file.
                    using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, useAsync: true);

                    var buffer = new byte[8192];
                    long totalBytesReadForThisFile = 0;
                    int bytesRead;

                    while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        totalBytesReadForThisFile += bytesRead;
                        // Reports the running total of bytes for this file, not the size of the
                        // chunk.
                        onProgress?.Invoke(totalBytesReadForThisFile);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    AppLogger.Info($"File download attempt {attempt + 1} failed for {url}: {ex.Message}");

                    // Cleanup partial download on failure
                    if (File.Exists(destinationPath))
                    {
                        // Removes the partial file so a failed attempt does not leave a truncated
                        // file at destinationPath.
                        try { File.Delete(destinationPath); } catch { } // Safe to ignore cleanup failure
                    }

                    if (attempt == maxRetries - 1) return false;

                    // Resets the caller's progress before the next attempt restarts from the first
                    // byte. It is not sent after the final failure.
                    onProgress?.Invoke(0);

                    await Task.Delay(1000 * (int)Math.Pow(2, attempt)); // Exponential backoff
                }
            }

            return false;
        }
    }
}
