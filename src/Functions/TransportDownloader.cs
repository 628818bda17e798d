/*
 * Downloads transport-service packages published as assets of one GitHub release and unpacks each
 * one into its own folder. DownloadManifest lists the release assets through GitHubAssets, stores
 * the name-to-URL map in the shared _assetUrlCache, then fetches and parses manifest.json.
 * DownloadAndExtract uses a direct download URL when the service provides one. Otherwise it finds
 * "<DirectoryName>.zip" in the cached map, downloads it to a temporary ".download.zip" file and
 * checks its SHA-256 against the manifest. It then replaces the destination folder with the
 * contents of the password-protected archive. Both download paths retry up to MaxAttempts times
 * and report progress through an optional log callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;

namespace InstaladorBeldafen.Functions
{
    /// <summary>
    /// Lógica de download e extracção de pacotes de serviços de transportes,
    /// servidos pelo GitHub Releases (atualização dinâmica sem release do instalador).
    /// Cada serviço vive como um asset independente no release de transportes,
    /// com um manifesto manifest.json descrevendo versões, URLs e SHA-256.
    /// </summary>
    public static class TransportDownloader
    {
        /// <summary>
        /// Owner, Repo and Tag together select the release; every call to GetAssetUrls in this
        /// class passes this same triple.
        /// </summary>
        private const string Owner = "sample-owner";
        private const string Repo = "beldafen-transportes-dist";
        private const string Tag = "transportes-latest";

        /// <summary>
        /// Set as the Password of every archive opened in ExtractEncryptedZip, so all packages are
        /// read with this one shared value.
        /// </summary>
        private const string ZipPassword = "<ZIP_PASSWORD>";

        /// <summary>
        /// Tries per package in both download paths; after the last failed try, the last error is
        /// wrapped and rethrown.
        /// </summary>
        private const int MaxAttempts = 3;

        /// <summary>
        /// Asset name to download URL, shared by all calls. It is null until DownloadManifest or
        /// the first package lookup fills it, and each refresh replaces the whole map.
        /// </summary>
        private static Dictionary<string, string> _assetUrlCache;

        /// <summary>
        /// Descarrega o manifesto de serviços do release.
        /// </summary>
        public static TransportManifest DownloadManifest()
        {
            // Storing the listing here lets a later DownloadAndExtract reuse it without another
            // listing call; every manifest fetch refreshes it.
            if (!(_assetUrlCache = GitHubAssets.GetAssetUrls(Owner, Repo, Tag)).TryGetValue("manifest.json", out var manifestUrl))
                throw new InvalidOperationException("manifest.json não encontrado no Release de transportes.");

            using (var resp = GitHubAssets.GetFollowingRedirect(manifestUrl, "application/octet-stream"))
            {
                // Blocks the calling thread until the whole body has been read.
                var json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // Parse returns an empty manifest when the JSON deserializes to null.
                return TransportManifest.Parse(json);
            }
        }

        /// <summary>
        /// Descarrega o pacote do serviço (download direto quando disponível, senão o asset &lt;Directory&gt;.zip
        /// do release), valida o SHA-256 (quando há esperado) e extrai para transportDir/&lt;Directory&gt;.
        /// Até 3 tentativas com log para o editor.
        /// </summary>
        public static void DownloadAndExtract(TransportServiceInfo svc, string transportDir, Action<string> log)
        {
            // Local helper so each log call tolerates a null callback.
            void L(string m) => log?.Invoke(m);

            // A direct URL takes precedence, and that path does no SHA-256 check and no asset
            // lookup.
            var directUrl = svc.ResolveDirectDownloadUrl();
            if (!string.IsNullOrEmpty(directUrl))
            {
                DownloadAndExtractDirect(svc, directUrl, transportDir, log);
                return;
            }

            var info = svc.DownloadInfo;
            // The manifest entry must exist with a non-empty Url, but the bytes are fetched from
            // the asset map by file name, not from this Url.
            if (info == null || string.IsNullOrEmpty(info.Url))
                throw new InvalidOperationException($"Sem pacote de download para {svc.DisplayName} (ausente no manifesto).");

            // For a DirectoryName of Foo, the asset is "Foo.zip", the target folder is
            // transportDir\Foo and the temporary file is transportDir\Foo.download.zip.
            var assetName = svc.DirectoryName + ".zip";
            var dest = Path.Combine(transportDir, svc.DirectoryName);
            var zipPart = Path.Combine(transportDir, svc.DirectoryName + ".download.zip");
            Exception lastErr = null;

            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                try
                {
                    if (attempt > 1) L($"  Tentativa {attempt}/{MaxAttempts}...");

                    // The map is filled lazily if it is still null. A missing asset triggers one
                    // forced refresh before throwing, and that throw is caught below and uses up
                    // an attempt.
                    if (!(_assetUrlCache ?? (_assetUrlCache = GitHubAssets.GetAssetUrls(Owner, Repo, Tag)))
                            .TryGetValue(assetName, out var url))
                    {
                        // tag pode ter sido movida — força refresh e tenta de novo antes de falhar
                        if (!(_assetUrlCache = GitHubAssets.GetAssetUrls(Owner, Repo, Tag)).TryGetValue(assetName, out url))
                            throw new InvalidOperationException($"Asset '{assetName}' não encontrado no Release.");
                    }

                    // The size shown comes from the manifest, not from the response.
                    L($"  A descarregar pacote ({GitHubAssets.FormatSize(info.SizeBytes)})...");
                    GitHubAssets.DownloadAsset(url, zipPart, log);

                    L("  A verificar integridade (SHA-256)...");
                    var actual = GitHubAssets.ComputeSha256(zipPart);
                    // A missing or empty expected hash skips the comparison. The comparison
                    // ignores case, so upper- and lower-case hex both match. A mismatch throws and
                    // is retried like a download error.
                    if (!string.IsNullOrEmpty(info.Sha256) &&
                        !string.Equals(actual, info.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"SHA-256 não corresponde (esperado {info.Sha256}, obtido {actual}).");
                    L("  Integridade ✓");

                    L("  A extrair...");
                    // The old folder is removed only after the hash check passes. A failed
                    // extraction can leave a partial folder, which the next attempt deletes again.
                    if (Directory.Exists(dest)) Directory.Delete(dest, true);
                    Directory.CreateDirectory(dest);
                    ExtractEncryptedZip(zipPart, dest);

                    L("  Pacote pronto ✓");
                    TryDelete(zipPart);
                    return;
                }
                catch (Exception ex)
                {
                    // Every exception type lands here, including a hash mismatch and a missing
                    // asset, so each one consumes one of the MaxAttempts tries.
                    lastErr = ex;
                    L($"  Falha no download/preparação: {ex.Message}");
                    TryDelete(zipPart);
                }
            }

            // The last error is kept as the inner exception so its stack trace survives.
            throw new Exception($"Não foi possível obter o pacote de {svc.DisplayName} após {MaxAttempts} tentativas: {lastErr?.Message}", lastErr);
        }

        /// <summary>
        /// Same retry, replace and extract sequence as the release path, but it downloads through
        /// GitHubAssets.DownloadDirect and has no integrity check.
        /// </summary>
        private static void DownloadAndExtractDirect(TransportServiceInfo svc, string directUrl, string transportDir, Action<string> log)
        {
            void L(string m) => log?.Invoke(m);

            var dest = Path.Combine(transportDir, svc.DirectoryName);
            var zipPart = Path.Combine(transportDir, svc.DirectoryName + ".download.zip");
            Exception lastErr = null;

            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                try
                {
                    if (attempt > 1) L($"  Tentativa {attempt}/{MaxAttempts}...");

                    L("  A descarregar pacote (download direto)...");
                    GitHubAssets.DownloadDirect(directUrl, zipPart, log);

                    L("  A extrair...");
                    if (Directory.Exists(dest)) Directory.Delete(dest, true);
                    Directory.CreateDirectory(dest);
                    ExtractEncryptedZip(zipPart, dest);

                    L("  Pacote pronto ✓");
                    TryDelete(zipPart);
                    return;
                }
                catch (Exception ex)
                {
                    lastErr = ex;
                    L($"  Falha no download/preparação: {ex.Message}");
                    TryDelete(zipPart);
                }
            }

            throw new Exception($"Não foi possível obter o pacote de {svc.DisplayName} após {MaxAttempts} tentativas: {lastErr?.Message}", lastErr);
        }

        /// <summary>
        /// Extrai um ZIP cifrado (SharpZipLib) com a senha partilhada para targetDir.
        /// </summary>
        private static void ExtractEncryptedZip(string zipPath, string targetDir)
        {
            // The trailing separator keeps the prefix test from accepting a sibling folder: with
            // target C:\t\Foo, the path C:\t\Foo2\x does not start with C:\t\Foo\ and is rejected.
            var baseFull = Path.GetFullPath(targetDir);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;

            using (var zf = new ZipFile(zipPath, null) { Password = ZipPassword })
            {
                foreach (ZipEntry entry in zf)
                {
                    // Directory entries are skipped because the folder for each file is created
                    // from its own path.
                    if (!entry.IsFile) continue;

                    // Entry names use '/', so it is converted first. GetFullPath then resolves
                    // ".." segments, so a name such as "../x" ends up outside baseFull and throws.
                    // The check ignores case to match Windows paths.
                    var outPath = Path.GetFullPath(Path.Combine(targetDir, entry.Name.Replace('/', Path.DirectorySeparatorChar)));
                    if (!outPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"Entrada do ZIP fora da pasta de destino: {entry.Name}");
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath));

                    // The entry stream reads through the archive's Password, and FileMode.Create
                    // overwrites an existing file of the same name.
                    using (var zs = zf.GetInputStream(entry))
                    using (var outStream = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        zs.CopyTo(outStream);
                    }
                }
            }
        }

        private static void TryDelete(string path)
        {
            // Errors are swallowed so that cleanup never replaces the original exception or turns
            // a successful run into a failure.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// One manifest entry per service. SizeBytes feeds only the progress message, and Sha256 is
    /// compared as hex text without regard to case.
    /// </summary>
    public class ManifestService
    {
        [JsonProperty("version")]
        public string Version { get; set; }
        [JsonProperty("url")]
        public string Url { get; set; }
        [JsonProperty("sizeBytes")]
        public long SizeBytes { get; set; }
        [JsonProperty("sha256")]
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// Root of manifest.json, with services keyed by a string name.
    /// </summary>
    public class TransportManifest
    {
        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; }

        [JsonProperty("services")]
        public Dictionary<string, ManifestService> Services { get; set; } = new Dictionary<string, ManifestService>();

        public static TransportManifest Parse(string json)
        {
            // JsonConvert returns null for a JSON null literal, so callers always get an object
            // back.
            return JsonConvert.DeserializeObject<TransportManifest>(json) ?? new TransportManifest();
        }
    }
}
