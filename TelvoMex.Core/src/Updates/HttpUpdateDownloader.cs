namespace TelvoMex.Core.Updates;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// Fetches an offered installer over HTTPS.
///
/// Redirects are not followed, so the installer can only come from the admitted release
/// host. Unstaged bytes land in a sibling ".partial" file and only move over the final
/// name once the whole body has arrived. The digest is computed while the bytes are
/// written, so the file is never read back to verify it. Every outcome is logged with how
/// far the transfer got, how long it took, and the Cloudflare cache status, age and ray
/// headers of the response.
/// </summary>
public sealed class HttpUpdateDownloader : IUpdateDownloader, System.IDisposable
{
    private readonly HttpClient _http;
    private readonly ILogger<HttpUpdateDownloader> _logger;

    /// <summary>
    /// A supplied handler is used as given, so the no-redirect rule applies only to the default
    /// handler.
    /// </summary>
    public HttpUpdateDownloader(HttpMessageHandler handler = null, ILogger<HttpUpdateDownloader> logger = null)
    {
        // No redirects: a redirect from the release host to any other origin would otherwise
        // be followed silently and the installer taken from it.
        _http = handler != null
            ? new HttpClient(handler)
            : new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        // The transfer can be large and is bounded only by cancellation, not a wall-clock cap.
        _http.Timeout = Timeout.InfiniteTimeSpan;
        _logger = logger ?? NullLogger<HttpUpdateDownloader>.Instance;
    }

    public async Task<UpdateDownloadResult> DownloadAsync(
        string url,
        UpdateDownloadDestination destination,
        IProgress<UpdateDownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        if (destination is null)
        {
            return UpdateDownloadResult.Failed(UpdateDownloadFailure.Unexpected, "no download destination was given");
        }

        // Admission runs before any path is computed or request sent, so a refused link touches
        // neither disk nor network.
        if (!ReleaseDownloadUrlPolicy.TryAdmit(url, out var target))
        {
            _logger.LogWarning("Update download refused by URL policy: {Url}", url);
            return UpdateDownloadResult.Failed(
                UpdateDownloadFailure.RejectedUrl,
                "the update server offered a download address outside the release host");
        }

        var staged = destination.Staging != null;
        string finalPath;
        string partialPath;

        if (staged)
        {
            // The staging slot already names the installer file; there is no directory to
            // create and no name to derive from the URL, and the bytes are written in place.
            finalPath = destination.Staging.InstallerPath;
            // Staged writes use the final name directly, so a failed staged transfer deletes the
            // installer path itself.
            partialPath = finalPath;
        }
        else
        {
            // The trigger never names where the bytes land — the host picks a directory and
            // the final segment of the URL path names the file.
            var segments = target.Segments;
            // Path.GetFileName strips any directory part of the last segment; a URL ending in a
            // slash yields an empty name and is refused.
            var fileName = Path.GetFileName(segments[segments.Length - 1]);
            if (string.IsNullOrWhiteSpace(fileName) || fileName == "/")
            {
                return UpdateDownloadResult.Failed(UpdateDownloadFailure.RejectedUrl, "the download address names no file");
            }

            finalPath = Path.Combine(destination.Directory, fileName);
            partialPath = finalPath + ".partial";
            try
            {
                Directory.CreateDirectory(destination.Directory);
            }
            catch (Exception ex)
            {
                return UpdateDownloadResult.Failed(ClassifyWriteFailure(ex), ex.Message);
            }
        }

        var deletePartialOnExit = false;
        // One timestamp anchors both time to headers and total duration in every log line,
        // including failures.
        var clock = Stopwatch.GetTimestamp();
        TimeSpan? toHeaders = null;
        string cache = null;
        TimeSpan? age = null;
        string ray = null;
        long received = 0;
        long? total = null;

        try
        {
            // Reading headers only lets the body stream to disk in chunks instead of buffering the
            // whole installer in memory.
            using var response = await _http.SendAsync(
                new HttpRequestMessage(HttpMethod.Get, target),
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);

            toHeaders = Stopwatch.GetElapsedTime(clock);
            cache = Header(response, "cf-cache-status");
            age = response.Headers.Age;
            ray = Header(response, "cf-ray");

            // With redirects off, a 3xx response lands here and is reported as an HTTP status
            // failure rather than followed.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Update download refused by the server with {Status}: {Transfer}",
                    (int)response.StatusCode,
                    Describe(total, received, clock, toHeaders, cache, age, ray));
                return UpdateDownloadResult.Failed(UpdateDownloadFailure.HttpStatus, $"{(int)response.StatusCode} ({response.StatusCode})");
            }

            // Content-Length may be absent, so progress and logs carry a null total.
            total = response.Content.Headers.ContentLength;

            FileStream output;
            try
            {
                // A staged slot file must not exist yet; an unstaged ".partial" left over
                // from an earlier attempt is overwritten.
                output = new FileStream(
                    partialPath,
                    staged ? FileMode.CreateNew : FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 81920,
                    useAsync: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return UpdateDownloadResult.Failed(ClassifyWriteFailure(ex), ex.Message);
            }

            // From here until the move succeeds, any exit deletes the partial file in the finally
            // block.
            deletePartialOnExit = true;

            IncrementalHash hasher = null;
            try
            {
                hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                await using (output)
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        // The digest covers exactly the bytes handed to the file, so the returned
                        // hash describes what was written without a second read.
                        hasher.AppendData(buffer, 0, read);
                        try
                        {
                            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            // Write failures return as disk errors here so they are not caught
                            // below as a lost connection, which also uses IOException.
                            return UpdateDownloadResult.Failed(ClassifyWriteFailure(ex), ex.Message);
                        }

                        received += read;
                        progress?.Report(new UpdateDownloadProgress(received, total));
                    }
                }

                var sha256 = Sha256Digest.FromHash(hasher.GetHashAndReset());

                // A staged download is written in place under its final name.
                if (!staged)
                {
                    // The move happens after the streams are disposed, so the file is flushed and
                    // unlocked first; overwrite replaces an earlier installer of the same name.
                    File.Move(partialPath, finalPath, overwrite: true);
                }

                // Cleared only after the move, so the finished installer is never deleted.
                deletePartialOnExit = false;

                _logger.LogInformation(
                    "Update downloaded: {Path}, sha256 {Sha256}: {Transfer}",
                    finalPath,
                    sha256,
                    Describe(total, received, clock, toHeaders, cache, age, ray));

                return UpdateDownloadResult.Ok(finalPath, sha256);
            }
            finally
            {
                hasher?.Dispose();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation("Update download cancelled: {Transfer}", Describe(total, received, clock, toHeaders, cache, age, ray));
            return UpdateDownloadResult.Failed(UpdateDownloadFailure.Cancelled, null);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(
                "Update download could not reach the server ({Reason}): {Transfer}",
                ex.Message,
                Describe(total, received, clock, toHeaders, cache, age, ray));
            return UpdateDownloadResult.Failed(UpdateDownloadFailure.Offline, ex.Message);
        }
        catch (IOException ex)
        {
            _logger.LogWarning(
                "Update download lost its connection ({Reason}): {Transfer}",
                ex.Message,
                Describe(total, received, clock, toHeaders, cache, age, ray));
            return UpdateDownloadResult.Failed(UpdateDownloadFailure.Offline, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Update download failed unexpectedly: {Transfer}",
                Describe(total, received, clock, toHeaders, cache, age, ray));
            return UpdateDownloadResult.Failed(UpdateDownloadFailure.Unexpected, $"{ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            if (deletePartialOnExit)
            {
                // Cleanup failures are swallowed so they never replace the outcome already being
                // returned.
                try
                {
                    if (File.Exists(partialPath))
                    {
                        File.Delete(partialPath);
                    }
                }
                catch
                {
                }
            }
        }
    }

    internal static UpdateDownloadFailure ClassifyWriteFailure(Exception ex)
    {
        switch (ex)
        {
            case IOException:
            case UnauthorizedAccessException:
                return UpdateDownloadFailure.Disk;

            default:
                return UpdateDownloadFailure.Unexpected;
        }
    }

    private static string Header(HttpResponseMessage response, string name)
    {
        if (!response.Headers.TryGetValues(name, out var values))
        {
            return null;
        }

        // Only the first value of a repeated header is logged.
        return values.FirstOrDefault();
    }

    public void Dispose() => _http.Dispose();

    private static string Describe(
        long? total,
        long received,
        long started,
        TimeSpan? toHeaders,
        string cache,
        TimeSpan? age,
        string ray)
    {
        return new UpdateTransferTiming(
            received,
            total,
            Stopwatch.GetElapsedTime(started),
            toHeaders,
            cache,
            age,
            ray).Describe();
    }
}
