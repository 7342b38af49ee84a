/*
 * Brings a directory of game files into line with a desktop manifest, checking each file by size
 * and by SHA-256 hashes. PrepareAsync runs Validate first. Then, for each required or hashed
 * entry, it keeps a matching file, copies a matching one from a cache directory, or downloads it
 * from the CDN into a temporary file. MatchesAsync checks the temporary file before it replaces
 * the destination, and RejectLinks is checked again around these steps so no path passes through a
 * symbolic link or junction.
 */
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brivilix.Launcher;

public sealed class AssetDownloader : IDisposable
{
    /// <summary>
    /// Chunk hashes cover 1 MiB slices, and Validate rejects a manifest that declares any other
    /// chunk size.
    /// </summary>
    public const int ChunkSize = 1048576;
    private readonly HttpClient _cdn;

    public AssetDownloader(HttpMessageHandler? handler = null)
    {
        // The default handler does not follow redirects, send cookies or credentials, or
        // decompress. A 3xx response therefore fails the status check, and bytes are written
        // exactly as received.
        _cdn = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false, AutomaticDecompression = DecompressionMethods.None }) { Timeout = TimeSpan.FromMinutes(15) };
    }
    public static Uri AssetUrl(string value)
    {
        // Only absolute https URLs on the one CDN host and port 443 pass, with no user info, no
        // fragment, and a path under /objects/. A query string is still allowed.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps || url.Host != "cdn.launcher.example" || url.Port != 443 || url.UserInfo.Length != 0 || url.Fragment.Length != 0 || !url.AbsolutePath.StartsWith("/objects/", StringComparison.Ordinal)) throw new InvalidDataException("Invalid CDN address.");
        return url;
    }
    public static string RelativePath(string value)
    {
        // Paths use only '/' separators, because a backslash fails the character check below.
        if (string.IsNullOrEmpty(value)) throw new InvalidDataException("Invalid asset path.");
        foreach (var part in value.Split('/'))
        {
            // Empty segments reject leading, trailing or doubled slashes. Device names are tested
            // on the text before the first dot with trailing spaces trimmed, so "nul.txt" and
            // "COM1 .log" both fail.
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith('.') || part.EndsWith(' ') || part.Any(c => c < ' ' || "<>:\\|?*\"".Contains(c)) || Regex.IsMatch(part.Split('.')[0].TrimEnd(' '), @"\A(CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|CLOCK\$|COM[1-9¹²³]|LPT[1-9¹²³])\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) throw new InvalidDataException("Invalid asset path.");
        }
        return value;
    }
    public static void Validate(DesktopManifest manifest)
    {
        // The manifest must include a required tiledata.mul entry, and its locale must be one of
        // LauncherLocale.Names.
        if (manifest.ChunkSize != ChunkSize || manifest.UiMode != "native-controls" || !LauncherLocale.Names.ContainsKey(manifest.Locale ?? "") || string.IsNullOrEmpty(manifest.LocaleVersion) || manifest.Fs is null || !manifest.Fs.Any(a => a.Required && string.Equals(a.Path, "tiledata.mul", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Invalid asset manifest.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in manifest.Fs.Where(a => a.Required || a.Sha256 is not null))
        {
            var relative = RelativePath(asset.Path);
            // Paths are unique ignoring case. The length limit keeps the ceiling division from
            // overflowing. A required 2,500,000-byte file needs (2,500,000 + 1,048,575) /
            // 1,048,576 = 3 chunk hashes. An optional entry has none and must be an .mp3 with a
            // whole-file hash.
            if (!paths.Add(relative) || asset.Length < 0 || asset.Length > long.MaxValue - ChunkSize || asset.ChunkHashes is null || asset.ChunkHashes.Length != (asset.Required ? (asset.Length + ChunkSize - 1) / ChunkSize : 0) || asset.ChunkHashes.Any(h => !IsHash(h)) || asset.Sha256 is not null && !IsHash(asset.Sha256) || !asset.Required && (!relative.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || asset.Sha256 is null)) throw new InvalidDataException("Invalid asset manifest.");
            AssetUrl(asset.Url);
        }
        foreach (var path in paths)
        {
            // If both "a" and "a/b" are listed, one path would have to be both a file and a
            // directory, so this is rejected.
            for (var index = path.IndexOf('/'); index >= 0; index = path.IndexOf('/', index + 1))
                if (paths.Contains(path[..index])) throw new InvalidDataException("Conflicting asset paths.");
        }
    }
    private static bool IsHash(string? value) => value is not null && value.Length == 64 && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Walks from the full path up through each ancestor to the root. Parts that do not exist yet
    /// are skipped, and any reparse point throws.
    /// </summary>
    private static void RejectLinks(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Asset paths cannot contain symbolic links or junctions.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Reports whether the file on disk exactly matches the asset. IO, access and link errors give
    /// false instead of throwing, so callers treat them as "needs replacing".
    /// </summary>
    public static async Task<bool> MatchesAsync(string path, DesktopAsset asset, CancellationToken cancellation = default)
    {
        try
        {
            RejectLinks(path);
            // The size check comes first, so a file of the wrong length is never hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != asset.Length) return false;
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, true);
            using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[ChunkSize];
            long remaining = asset.Length;
            var index = 0;
            while (remaining > 0)
            {
                var length = (int)Math.Min(remaining, ChunkSize);
                await input.ReadExactlyAsync(buffer.AsMemory(0, length), cancellation);
                // Chunk hashes are checked only for required assets. Optional ones rely on the
                // whole-file hash alone.
                if (asset.Required && !Convert.ToHexString(SHA256.HashData(buffer.AsSpan(0, length))).Equals(asset.ChunkHashes[index++], StringComparison.OrdinalIgnoreCase)) return false;
                whole.AppendData(buffer, 0, length);
                remaining -= length;
            }
            // A zero-length asset skips the loop and matches only an empty file whose whole-file
            // hash, if one is given, agrees.
            return input.ReadByte() == -1 && (asset.Sha256 is null || Convert.ToHexString(whole.GetHashAndReset()).Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return false; }
    }
    /// <summary>
    /// Returns the full path of the prepared directory. It uses the same entry filter as Validate,
    /// so every processed path has already passed RelativePath.
    /// </summary>
    public async Task<string> PrepareAsync(DesktopManifest manifest, string directory, IEnumerable<string>? cachedDirectories = null, IProgress<string>? progress = null, CancellationToken cancellation = default)
    {
        Validate(manifest);
        RejectLinks(directory);
        var full = Path.GetFullPath(directory);
        var caches = (cachedDirectories ?? []).ToArray();
        var entries = manifest.Fs.Where(a => a.Required || a.Sha256 is not null).ToArray();
        for (var fileIndex = 0; fileIndex < entries.Length; fileIndex++)
        {
            cancellation.ThrowIfCancellationRequested();
            var asset = entries[fileIndex];
            var destination = Path.Combine(full, asset.Path.Replace('/', Path.DirectorySeparatorChar));
            RejectLinks(destination);
            progress?.Report($"{fileIndex + 1}/{entries.Length} · {asset.Path}");
            // A file that already matches is left untouched, and no cache or network access
            // happens for it.
            if (await MatchesAsync(destination, asset, cancellation)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var temp = destination + ".download-" + Guid.NewGuid().ToString("N");
            try
            {
                var copied = false;
                foreach (var cache in caches)
                {
                    var cached = Path.Combine(cache, asset.Path.Replace('/', Path.DirectorySeparatorChar));
                    // The first cache directory holding a matching copy wins.
                    if (await MatchesAsync(cached, asset, cancellation)) { File.Copy(cached, temp); copied = true; break; }
                }
                if (!copied)
                {
                    using var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, ChunkSize, true);
                    // A zero-length asset leaves an empty temporary file and sends no request.
                    if (asset.Length > 0)
                    {
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                        timeout.CancelAfter(TimeSpan.FromMinutes(15));
                        // The 15-minute limit is linked to the caller's token, so either one stops
                        // the transfer.
                        using var response = await _cdn.GetAsync(AssetUrl(asset.Url), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                        // A Content-Length header must equal the manifest length if it is present.
                        // Without one, the loop below still caps the body.
                        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength is { } contentLength && contentLength != asset.Length) throw new InvalidDataException("Invalid CDN response.");
                        using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
                        var buffer = new byte[81920];
                        long written = 0;
                        int read;
                        while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
                        {
                            // The read is rejected before writing, so the temporary file never
                            // grows past the published size.
                            if (read > asset.Length - written) throw new InvalidDataException("CDN file exceeds the published size.");
                            await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                            written += read;
                        }
                    }
                }
                // Copied and downloaded files are verified the same way before use.
                if (!await MatchesAsync(temp, asset, cancellation)) throw new InvalidDataException("Downloaded game file failed verification.");
                cancellation.ThrowIfCancellationRequested();
                // The destination's ancestors are checked again just before the move, in case they
                // changed during the download.
                RejectLinks(destination);
                File.Move(temp, destination, true);
            }
            finally
            {
                // After a successful move the temporary file is gone. On any failure or
                // cancellation it is removed here.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        return full;
    }
    public void Dispose() => _cdn.Dispose();
}
