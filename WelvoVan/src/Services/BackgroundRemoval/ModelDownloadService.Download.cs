/*
 * Fetches model weight files over HTTP into the models directory and reports whether a model is
 * already present. DownloadModelAsync tries the primary URL and, if that attempt fails without
 * cancellation, the fallback URL. Each attempt streams the body into a partial file, which is
 * moved to the final name only after a complete read. All attempts share one static HttpClient,
 * and progress reports are throttled to roughly one every 120 ms.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WelvoVan.Services.BackgroundRemoval;

/// <summary>
/// Downloads model weights, trying the primary URL first, then the fallback, streaming to a partial file
/// that is then moved into place. Reports bytes, percent and speed, and throws on failure.
/// </summary>
public static class ModelDownloadService
{
    /// <summary>
    /// Shared by every download and configured once in the static constructor.
    /// </summary>
    private static readonly HttpClient httpClient;

    /// <summary>
    /// SizeBytes becomes the progress total when a response has no Content-Length header.
    /// </summary>
    public static readonly ModelMetadata RvmModel = new()
    {
        Id = ModelConstants.DownloadModelId,
        Name = ModelConstants.DownloadModelName,
        FileName = ModelConstants.DownloadModelFileName,
        Description = ModelConstants.DownloadModelDescription,
        SizeBytes = 14975696L,
        PrimaryUrl = ModelConstants.DownloadModelUrl,
        FallbackUrl = ModelConstants.DownloadModelFallbackUrl,
        Engine = MattingEngine.Rvm
    };

    public static readonly ModelMetadata BiRefNetModel = new()
    {
        Id = ModelConstants.DownloadBiRefNetModelId,
        Name = ModelConstants.DownloadBiRefNetModelName,
        FileName = ModelConstants.DownloadBiRefNetModelFileName,
        Description = ModelConstants.DownloadBiRefNetModelDescription,
        SizeBytes = 489666272L,
        PrimaryUrl = ModelConstants.DownloadBiRefNetModelUrl,
        FallbackUrl = ModelConstants.DownloadBiRefNetModelFallbackUrl,
        Engine = MattingEngine.BiRefNet
    };

    static ModelDownloadService()
    {
        // Redirects are followed and compressed responses are decoded before the body reaches the
        // write loop.
        httpClient = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All
        })
        { Timeout = TimeSpan.FromMinutes(20) };
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(
            "WelvoVan/0.1 (background-removal model download; +https://models.example)");
    }

    public static string GetDestinationPath(string fileName) => Path.Combine(FLEXStorageService.ModelsDirectory, fileName);

    /// <summary>
    /// Returns true with the first existing file: the path the removal service resolves for the
    /// model's engine, otherwise the file in the models directory. Returns false with a null path
    /// when neither exists.
    /// </summary>
    public static bool IsModelAvailable(ModelMetadata model, out string resolvedPath)
    {
        // Prefer a model the removal service can resolve first, then the canonical models dir.
        resolvedPath = model.Engine == MattingEngine.BiRefNet
            ? RvmBackgroundRemovalService.FindImageModel()
            : RvmBackgroundRemovalService.FindModel();
        if (!string.IsNullOrEmpty(resolvedPath) && File.Exists(resolvedPath)) return true;

        var direct = GetDestinationPath(model.FileName);
        if (File.Exists(direct))
        {
            resolvedPath = direct;
            return true;
        }

        resolvedPath = null;
        return false;
    }

    /// <summary>Downloads the model, trying primary then fallback. Returns the final path.</summary>
    public static async Task<string> DownloadModelAsync(
        ModelMetadata model,
        IProgress<DownloadProgressInfo> progress = null,
        CancellationToken cancellationToken = default)
    {
        var dest = GetDestinationPath(model.FileName);
        var partPath = dest + ModelConstants.DownloadPartFileExtension;
        FLEXStorageService.EnsureDirectory(FLEXStorageService.ModelsDirectory);

        try
        {
            // A false result means a failed attempt that has already removed its partial file,
            // while cancellation surfaces as an exception.
            var ok = await TryDownloadAsync(model.PrimaryUrl, partPath, model.SizeBytes, progress, cancellationToken)
                .ConfigureAwait(false);
            if (!ok && !cancellationToken.IsCancellationRequested)
                ok = await TryDownloadAsync(model.FallbackUrl, partPath, model.SizeBytes, progress, cancellationToken)
                    .ConfigureAwait(false);
            if (!ok) throw new InvalidOperationException("Background removal model download failed for " + model.Name + ".");

            // If this delete fails silently, File.Move throws because the target still exists, and
            // the catch below removes the partial file before rethrowing.
            if (File.Exists(dest))
            {
                try { File.Delete(dest); } catch { /* ignore */ }
            }
            File.Move(partPath, dest);
            return dest;
        }
        catch
        {
            CleanupPart(partPath);
            throw;
        }
    }

    private static async Task<bool> TryDownloadAsync(
        string url,
        string partPath,
        long expectedSize,
        IProgress<DownloadProgressInfo> progress,
        CancellationToken cancellationToken)
    {
        // Clears any leftover partial file so a request that fails early leaves nothing behind
        // from earlier runs.
        CleanupPart(partPath);
        // On cancellation the partial file is deleted and the exception is rethrown, so no
        // fallback is tried. Any other failure deletes it and returns false.
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in 64
            // KB chunks instead of being buffered whole.
            using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // A non-success status returns false so the caller can move on to the fallback URL.
            if (!response.IsSuccessStatusCode) return false;

            var total = response.Content.Headers.ContentLength ?? expectedSize;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var dest = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);

            var buffer = new byte[65536];
            long downloaded = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long lastBytes = 0;
            var lastReport = sw.Elapsed;

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
                if (read == 0) break;
                await dest.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                downloaded += read;

                var now = sw.Elapsed;
                var sinceReport = now - lastReport;
                // A chunk is reported only if at least 120 ms have passed since the last report or
                // the byte count has reached the total.
                if (sinceReport.TotalMilliseconds < 120 && downloaded != total)
                    continue;

                var dt = (now - lastReport).TotalSeconds;
                // Speed counts bytes since the previous report. For example, 3,000,000 bytes over
                // 0.15 s gives 20,000,000 bytes per second.
                var speed = dt > 0 ? (downloaded - lastBytes) / dt : 0;
                lastBytes = downloaded;
                lastReport = now;

                // Percent is 0 when the total is zero, and it is clamped to 100 if more bytes
                // arrive than the total.
                var percent = total > 0 ? (double)downloaded / total * 100.0 : 0;
                progress?.Report(new DownloadProgressInfo
                {
                    BytesDownloaded = downloaded,
                    TotalBytes = total,
                    ProgressPercent = Math.Min(100.0, Math.Max(0.0, percent)),
                    SpeedBytesPerSec = speed
                });
            }

            dest.Flush();
            return true;
        }
        catch (OperationCanceledException) { CleanupPart(partPath); throw; }
        catch { CleanupPart(partPath); return false; }
    }

    private static void CleanupPart(string partPath)
    {
        // Delete errors are swallowed so cleanup never replaces the original failure or result.
        try { if (File.Exists(partPath)) File.Delete(partPath); } catch { /* ignore */ }
    }
}
