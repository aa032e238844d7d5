/*
 * Tests PackageService's download, extraction and archive-layout checks on zip files built in
 * temporary folders. A fake HTTP handler returns the zip's bytes for any URL, so the size and hash
 * checks run without a server. Overlay extraction is tested for skipping protected folders and for
 * refusing entries that would land outside the target.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GridTycoonLegacy.Core;
using Xunit;

namespace IxmeRen.Tests
{
    public class PackageServiceTests
    {
        /// <summary>Answers every request with the same bytes, so downloads need no server.</summary>
        private sealed class BytesHandler : HttpMessageHandler
        {
            /// <summary>
            /// The same array is returned for every request, whatever its URL.
            /// </summary>
            private readonly byte[] _bytes;
            public BytesHandler(byte[] bytes) { _bytes = bytes; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(_bytes) });
            }
        }

        /// <summary>
        /// Every entry holds "content", except names ending "_versions.dll", which hold "1.2.0" so
        /// the version read has text to find.
        /// </summary>
        private static string Zip(params string[] entries)
        {
            string file = Path.Combine(TestSupport.NewFolder(), "package.zip");
            using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
                foreach (string entry in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(entry.EndsWith("_versions.dll") ? "1.2.0" : "content");
            return file;
        }

        [Fact]
        public async Task DownloadKeepsOnlyAPackageOfTheExpectedSizeAndHash()
        {
            string source = Zip("PowerGridTycoon/PowerGridTycoon.exe");
            byte[] bytes = File.ReadAllBytes(source);
            string sha = PackageService.ComputeSha256(source);
            string destination = Path.Combine(TestSupport.NewFolder(), "game.zip");
            using (var http = new HttpClient(new BytesHandler(bytes)))
            {
                Func<string, long?, string, Task> download = (url, size, hash) => PackageService.DownloadAsync(http, url, destination, size, hash, null, CancellationToken.None);

                // A plain-http URL throws InvalidOperationException even with the right size and
                // hash.
                await Assert.ThrowsAsync<InvalidOperationException>(() => download("http://packages.test/game.zip", bytes.Length, sha));
                // A size one byte off, or a wrong hash, throws InvalidDataException.
                await Assert.ThrowsAsync<InvalidDataException>(() => download("https://packages.test/game.zip", bytes.Length + 1, sha));
                await Assert.ThrowsAsync<InvalidDataException>(() => download("https://packages.test/game.zip", bytes.Length, new string('0', 64)));
                // Failed downloads leave neither the destination nor its ".part" file behind.
                Assert.False(File.Exists(destination));
                Assert.False(File.Exists(destination + ".part"));

                // The hash is given in upper case and still accepted, so the comparison ignores
                // case.
                await download("https://packages.test/game.zip", bytes.Length, sha.ToUpperInvariant());
                Assert.Equal(sha, PackageService.ComputeSha256(destination));
            }
        }

        [Fact]
        public void ExtractOverlaySkipsProtectedPrefixesAndRefusesUnsafePaths()
        {
            string game = TestSupport.NewFolder();
            // The mods folder exists beforehand with the user's own file, which the overlay must
            // not replace.
            string mods = Path.Combine(game, "PowerGridTycoon", "PowerGridTycoonData", "Mods");
            Directory.CreateDirectory(mods);
            File.WriteAllText(Path.Combine(mods, "mine.mod"), "mine");

            // The package's copy of mine.mod falls under the protected prefix and is skipped,
            // while the executable is written.
            PackageService.ExtractOverlay(Zip("PowerGridTycoon/PowerGridTycoon.exe", "PowerGridTycoon/PowerGridTycoonData/Mods/mine.mod"), game, new[] { "PowerGridTycoon/PowerGridTycoonData/Mods" }, null);
            Assert.Equal("content", File.ReadAllText(Path.Combine(game, "PowerGridTycoon", "PowerGridTycoon.exe")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(mods, "mine.mod")));

            // Entries that climb out with "..", start at the root, or name a drive letter all
            // throw InvalidDataException.
            Assert.Throws<InvalidDataException>(() => PackageService.ExtractOverlay(Zip("PowerGridTycoon/../../escaped.txt"), game, null, null));
            Assert.Throws<InvalidDataException>(() => PackageService.ExtractOverlay(Zip("/etc/escaped.txt"), game, null, null));
            Assert.Throws<InvalidDataException>(() => PackageService.ExtractOverlay(Zip("C:/escaped.txt"), game, null, null));
            // The climbing entry would have landed in the folder above the game folder, and no
            // file appears there.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(game), "escaped.txt")));
        }

        [Fact]
        public void GameArchiveLayoutNeedsOneGameFolderWithExecutableAndVersion()
        {
            string good = Zip("PowerGridTycoon/PowerGridTycoon.exe", "PowerGridTycoon/versions/PowerGridTycoon_versions.dll");
            // The layout needs one top folder holding both the executable and the versions file.
            Assert.True(PackageService.HasRequiredGameArchiveLayout(good));
            Assert.Equal("1.2.0", PackageService.ReadArchiveText(good, "PowerGridTycoon/versions/PowerGridTycoon_versions.dll", 64));
            // A missing versions file fails the check, and so does an extra file at the archive
            // root.
            Assert.False(PackageService.HasRequiredGameArchiveLayout(Zip("PowerGridTycoon/PowerGridTycoon.exe")));
            Assert.False(PackageService.HasRequiredGameArchiveLayout(Zip("PowerGridTycoon/PowerGridTycoon.exe", "PowerGridTycoon/versions/PowerGridTycoon_versions.dll", "readme.txt")));
        }
    }
}
