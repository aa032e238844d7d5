/*
 * Downloads update packages and installs them over an existing folder. DownloadAsync streams an
 * HTTPS response into a .part file, reports progress, checks size and SHA-256, and only then
 * renames the file to its final name, so the destination never holds a partial or unverified
 * package. The zip helpers inspect an archive before use: ArchiveContains and ReadArchiveText look
 * up one entry by path, and HasRequiredGameArchiveLayout checks that every entry sits under the
 * game folder. ExtractOverlay writes entries onto the destination while skipping protected
 * prefixes and rejecting paths that would leave it. Entry names are compared after backslashes
 * become forward slashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GridTycoonLegacy.Core
{
    /// <summary>
    /// Progress snapshot sent through IProgress; Percent runs from 0 to 100, while Stage and Detail
    /// are display text.
    /// </summary>
    public sealed class PackageProgress
    {
        public string Stage { get; set; }
        public int Percent { get; set; }
        public string Detail { get; set; }
    }

    public static class PackageService
    {
        /// <summary>
        /// Relative or non-HTTPS URLs throw before any folder or file is touched. Both checks are
        /// optional: a null or non-positive expectedSize skips the size check, and a blank
        /// expectedSha256 skips the hash check.
        /// </summary>
        public static async Task DownloadAsync(HttpClient http, string url, string destination, long? expectedSize, string expectedSha256, IProgress<PackageProgress> progress, CancellationToken cancellationToken)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("更新地址必须使用 HTTPS");
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // A stale .part from an earlier run must go, because the output stream opens with
            // FileMode.CreateNew, which throws if the file exists.
            string part = destination + ".part";
            if (File.Exists(part)) File.Delete(part);
            long totalRead = 0;
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in 80
            // KB chunks instead of being buffered whole in memory.
            using (HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException("下载失败，HTTP " + (int)response.StatusCode);
                long? contentLength = response.Content.Headers.ContentLength;
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        totalRead += read;
                        // The expected size wins over Content-Length so the bar follows the
                        // verified length; a zero expected size counts as unknown, as in the size
                        // check below, and with neither known, progress stays at 0.
                        long total = expectedSize > 0 ? expectedSize.Value : contentLength ?? 0;
                        // Percent stays at 99 or below until verification finishes, e.g.
                        // 52,428,800 of 104,857,600 bytes gives 50.
                        int percent = total > 0 ? (int)Math.Min(99, totalRead * 100 / total) : 0;
                        if (progress != null) progress.Report(new PackageProgress { Stage = "下载", Percent = percent, Detail = FormatBytes(totalRead) });
                    }
                }
            }
            // This runs after the streams are disposed, so the .part file can be deleted; a count
            // that is too large fails as well as one that is too short.
            if (expectedSize.HasValue && expectedSize.Value > 0 && totalRead != expectedSize.Value)
            {
                File.Delete(part);
                throw new InvalidDataException("更新包大小校验失败");
            }
            // ComputeSha256 returns lowercase hex, so the expected value is trimmed and compared
            // ignoring case.
            if (!string.IsNullOrWhiteSpace(expectedSha256) && !string.Equals(ComputeSha256(part), expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                throw new InvalidDataException("更新包 SHA-256 校验失败");
            }
            // File.Move does not overwrite, so an existing destination is deleted first.
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(part, destination);
            if (progress != null) progress.Report(new PackageProgress { Stage = "下载完成", Percent = 100, Detail = FormatBytes(totalRead) });
        }

        /// <summary>
        /// Overlay install: archive files overwrite files with the same name, and files absent from
        /// the archive are left alone. Entries under a protected relative prefix are skipped
        /// entirely, and any illegal path aborts the whole extraction partway through.
        /// </summary>
        public static void ExtractOverlay(string archive, string destination, IEnumerable<string> protectedRelativePrefixes, IProgress<PackageProgress> progress)
        {
            Directory.CreateDirectory(destination);
            // Full path with exactly one trailing separator, so C:\Game2\x cannot pass a prefix
            // check meant for C:\Game.
            string rootPrefix = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            List<string> protectedPrefixes = new List<string>();
            if (protectedRelativePrefixes != null)
                foreach (string prefix in protectedRelativePrefixes) protectedPrefixes.Add(NormalizeRelative(prefix).TrimEnd('/') + "/");
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                int index = 0;
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    index++;
                    string name = NormalizeRelative(entry.FullName);
                    // Names that start with a slash or contain a colon, such as a drive letter,
                    // throw rather than being skipped.
                    if (name.StartsWith("/", StringComparison.Ordinal) || name.Contains(":")) throw new InvalidDataException("更新包包含非法绝对路径: " + entry.FullName);
                    string clean = name.TrimStart('/');
                    // Empty names are skipped.
                    if (string.IsNullOrEmpty(clean)) continue;
                    // Any single ".." segment throws, even if the resolved path would still stay
                    // inside the destination.
                    foreach (string part in clean.Split('/')) if (part == "..") throw new InvalidDataException("更新包包含目录穿越路径: " + entry.FullName);
                    bool protectedEntry = false;
                    // Both sides end in a slash, so the prefix Mods (or Mods\) becomes Mods/ and
                    // matches Mods/a.txt and the Mods/ folder entry itself, but not ModsExtra/x.
                    foreach (string prefix in protectedPrefixes) if ((clean + "/").StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { protectedEntry = true; break; }
                    if (protectedEntry) continue;
                    // The resolved full path is checked against rootPrefix as a final guard after
                    // the name checks.
                    string output = Path.GetFullPath(Path.Combine(destination, clean.Replace('/', Path.DirectorySeparatorChar)));
                    if (!output.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包路径越界: " + entry.FullName);
                    // Zip directory entries have an empty Name and only create the folder; file
                    // entries create their parent folders and overwrite any existing file.
                    if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(output);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        entry.ExtractToFile(output, true);
                    }
                    // Percent follows the entry's position in the archive, including skipped
                    // entries, e.g. the 30th of 120 entries reports 25.
                    if (progress != null) progress.Report(new PackageProgress { Stage = "安装", Percent = zip.Entries.Count == 0 ? 100 : index * 100 / zip.Entries.Count, Detail = clean });
                }
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters with no separators.
        /// </summary>
        public static string ComputeSha256(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Matches the whole path exactly, ignoring case; a folder entry matches only when
        /// relativePath also ends with a slash.
        /// </summary>
        public static bool ArchiveContains(string archive, string relativePath)
        {
            string expected = NormalizeRelative(relativePath).TrimStart('/');
            using (ZipArchive zip = ZipFile.OpenRead(archive))
                foreach (ZipArchiveEntry entry in zip.Entries)
                    if (string.Equals(NormalizeRelative(entry.FullName).TrimStart('/'), expected, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Returns false as soon as any non-empty entry lies outside PowerGridTycoon/; otherwise it
        /// returns true only if both the executable and the versions file are present.
        /// </summary>
        public static bool HasRequiredGameArchiveLayout(string archive)
        {
            const string root = "PowerGridTycoon/";
            string executable = root + "PowerGridTycoon.exe";
            string version = root + "versions/PowerGridTycoon_versions.dll";
            bool hasExecutable = false;
            bool hasVersion = false;
            using (ZipArchive zip = ZipFile.OpenRead(archive))
                foreach (ZipArchiveEntry item in zip.Entries)
                {
                    string name = NormalizeRelative(item.FullName).TrimStart('/');
                    if (string.IsNullOrEmpty(name)) continue;
                    if (!name.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
                    if (string.Equals(name, executable, StringComparison.OrdinalIgnoreCase)) hasExecutable = true;
                    if (string.Equals(name, version, StringComparison.OrdinalIgnoreCase)) hasVersion = true;
                }
            return hasExecutable && hasVersion;
        }

        /// <summary>
        /// The first matching entry wins, and null means no entry matched; maxCharacters must be
        /// from 1 to 4096.
        /// </summary>
        public static string ReadArchiveText(string archive, string relativePath, int maxCharacters)
        {
            if (maxCharacters <= 0 || maxCharacters > 4096) throw new ArgumentOutOfRangeException("maxCharacters");
            string expected = NormalizeRelative(relativePath).TrimStart('/');
            using (ZipArchive zip = ZipFile.OpenRead(archive))
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (!string.Equals(NormalizeRelative(entry.FullName).TrimStart('/'), expected, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.IsNullOrEmpty(entry.Name)) throw new InvalidDataException("更新包版本标记不是文件");
                    // This bounds the uncompressed size before reading, at four bytes per
                    // character, e.g. 16,384 bytes for 4096; the decoded length is then checked
                    // again.
                    if (entry.Length > maxCharacters * 4L) throw new InvalidDataException("更新包版本标记过大");
                    // UTF-8 with byte order mark detection; whitespace is trimmed, and any leading
                    // U+FEFF character left after decoding is also removed.
                    using (StreamReader reader = new StreamReader(entry.Open(), System.Text.Encoding.UTF8, true))
                    {
                        string value = reader.ReadToEnd();
                        if (value.Length > maxCharacters) throw new InvalidDataException("更新包版本标记过大");
                        return value.Trim().TrimStart('\uFEFF');
                    }
                }
            return null;
        }

        private static string NormalizeRelative(string value)
        {
            // Null becomes empty; only backslashes are converted, and case and other characters
            // are left alone.
            return (value ?? string.Empty).Replace('\\', '/');
        }

        private static string FormatBytes(long bytes)
        {
            // The value is always in megabytes with one decimal, e.g. 1,572,864 bytes gives 1.5
            // MB; the current culture decides the decimal separator.
            return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
        }
    }
}
