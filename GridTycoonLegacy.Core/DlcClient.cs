using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GridTycoonLegacy.Core {
    /// <summary>
    /// The DLC store's calls, against the same API root as ApiClient, and the install of a DLC
    /// package over the game folder.
    /// </summary>
    public sealed class DlcClient {
        private const string StoreApi = "/wp-json/simsub/v1/launcher/";
        private readonly ApiClient _api = new ApiClient();

        /// <summary>A null body reads; a body posts, with the idempotency key when one is given.</summary>
        public Task<Dictionary<string, object>> Request(UserSession session, string relativePath, Dictionary<string, object> body, string idempotencyKey, CancellationToken cancellationToken) {
            return _api.SendAsync(body == null ? HttpMethod.Get : HttpMethod.Post, StoreApi + relativePath, session, body, cancellationToken, idempotencyKey);
        }

        /// <summary>
        /// Downloads and checks the package that info names, then calls guard, which throws to stop
        /// the install, before anything is written into the game; Mods are kept as the game's
        /// own install keeps them.
        /// </summary>
        public async Task Download(UserSession session, Dictionary<string, object> info, Action<int> percent, CancellationToken cancellationToken, Action guard) {
            string url = Json.String(info, "packageUrl");
            if (url.Length == 0 || Json.String(info, "packageSha256").Length == 0) throw new InvalidDataException("服务器未提供 DLC 安装包");
            IProgress<PackageProgress> progress = new Progress<PackageProgress>(p => { if (percent != null) percent(p.Percent); });
            string archive = Path.Combine(Paths.DownloadsRoot, "dlc-" + Json.Int(info, "id") + ".zip");
            await PackageService.DownloadAsync(_api.Http, url, archive, Json.Value(info, "packageSize") == null ? (long?)null : Json.Long(info, "packageSize"),
                Json.String(info, "packageSha256"), progress, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (guard != null) guard();
            await Task.Run(() => PackageService.ExtractOverlay(archive, Paths.GameContainer, new[] { "PowerGridTycoon/PowerGridTycoonData/Mods" }, progress), cancellationToken).ConfigureAwait(false);
        }
    }
}
