using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Diktat.Localization;

namespace Diktat.Setup;

internal static partial class SetupEngine
{
    /// <summary>
    /// The path of a verified copy of <paramref name="part"/>: a shipped package or an earlier
    /// download when its hash is right, otherwise a fresh download into <paramref name="file"/>.
    /// A broken download is kept as file.part and resumed from there on the next try.
    /// </summary>
    internal static async Task<string> AcquireAsync(Component part, string file, IProgress<PartProgress> progress, CancellationToken ct)
    {
        foreach (var have in new[] { LocalPackage(part), file })
            if (File.Exists(have) && await HashAsync(have, part, progress, ct) == part.Sha256) return have;

        var partial = file + ".part";
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            long done = 0;
            if (File.Exists(partial))
                await HashIntoAsync(partial, sha, b => progress.Report(new PartProgress(part, done = b, false)), ct);

            using var request = new HttpRequestMessage(HttpMethod.Get, part.Url);
            if (done > 0) request.Headers.Range = new RangeHeaderValue(done, null);
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // A server that ignores the range sends the whole file, so the partial bytes are dropped.
            if (done > 0 && response.StatusCode != HttpStatusCode.PartialContent) { done = 0; sha.GetHashAndReset(); }

            await using var body = await response.Content.ReadAsStreamAsync(ct);
            await using var fs = new FileStream(partial, done > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true);
            var buf = new byte[1 << 16];
            while (true)
            {
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
                stall.CancelAfter(Stall);
                int n;
                try { n = await body.ReadAsync(buf, stall.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException(); }
                if (n == 0) break;
                await fs.WriteAsync(buf.AsMemory(0, n), ct);
                sha.AppendData(buf, 0, n);
                progress.Report(new PartProgress(part, done += n, false));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TimeoutException)
        {
            throw new SetupException(L.F("Setup.ErrDownload", L.T(part.LabelKey), ex.Message), ex);
        }

        if (Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != part.Sha256)
        {
            File.Delete(partial);
            throw new SetupException(L.F("Setup.ErrHash", L.T(part.LabelKey)));
        }
        File.Move(partial, file, true);
        return file;
    }
}
