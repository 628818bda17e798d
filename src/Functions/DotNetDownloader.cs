/*
 * Fetches the runtime archive and its manifest from one fixed release through GitHubAssets, checks
 * the archive's SHA-256 against the manifest, and unpacks it into a folder the caller names.
 * EnsureNetframe drives the flow: it lists the release assets, reads the manifest, downloads the
 * zip to a unique temp file, hashes it, then wipes and recreates the target folder and extracts
 * with ExtractZip. A static flag remembers success for the rest of the process, so later calls
 * return at once. Each failed attempt logs, deletes its temp file and tries again up to
 * MaxAttempts times; after that the last error is wrapped and thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;

namespace InstaladorBeldafen.Functions
{
    /// <summary>
    /// Obtém o runtime .NET 8 a partir do Release <c>dotnet-latest</c> do repositório
    /// de distribuição privado (<c>manifest.json</c> + <c>netframe.zip</c>).
    /// Nunca usa o CDN público da Microsoft.
    /// </summary>
    public static class DotNetDownloader
    {
        private const string Owner = "example-dist-owner";
        private const string Repo = "beldafen-transportes-dist";
        private const string Tag = "dotnet-latest";
        /// <summary>
        /// Counts total attempts, not extra retries: 3 means one try plus two more, and the final
        /// error message quotes this number.
        /// </summary>
        private const int MaxAttempts = 3;

        /// <summary>
        /// Set only after a full successful extraction; it is static and never reset here, so it
        /// holds for the whole process.
        /// </summary>
        private static bool _ready;

        /// <summary>
        /// Descarrega <c>netframe.zip</c> do Release, verifica o SHA-256 contra o manifesto e
        /// extrai para <paramref name="netframeDir"/>.
        /// </summary>
        public static void EnsureNetframe(string netframeDir, Action<string> log)
        {
            // Turns a null log callback into a no-op so every step can log unconditionally.
            void L(string m) => log?.Invoke(m);

            if (_ready)
            {
                L("  .NET 8 runtimes já preparados ✓");
                return;
            }

            Exception last = null;
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                // Gives each attempt its own file name (8 hex characters of a new GUID), so a
                // partial file from a failed attempt never collides with the next one.
                string tmp = Path.Combine(Path.GetTempPath(), "netframe." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".zip");
                try
                {
                    if (attempt > 1)
                    {
                        L($"  Tentativa {attempt}/{MaxAttempts}...");
                    }

                    // The asset list is fetched again on every attempt, so a transient API failure
                    // is retried along with the download.
                    var assets = GitHubAssets.GetAssetUrls(Owner, Repo, Tag);
                    if (!assets.TryGetValue("manifest.json", out var manifestUrl))
                    {
                        throw new InvalidOperationException("manifest.json não encontrado no Release " + Tag + ".");
                    }
                    if (!assets.TryGetValue("netframe.zip", out var zipUrl))
                    {
                        throw new InvalidOperationException("netframe.zip não encontrado no Release " + Tag + ".");
                    }

                    string manifestJson;
                    using (var mr = GitHubAssets.GetFollowingRedirect(manifestUrl, "application/octet-stream"))
                    {
                        manifestJson = mr.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    }
                    // Expects a top-level netframe object holding sha256 and an optional
                    // sizeBytes; if the object is missing, the null-conditional reads give null
                    // instead of throwing.
                    var netframe = JObject.Parse(manifestJson)["netframe"];
                    string expectedSha = (string)netframe?["sha256"];
                    // sizeBytes only feeds the log message; when it is absent or zero, the
                    // unknown-size text is shown instead.
                    long sizeBytes = (long?)netframe?["sizeBytes"] ?? 0;
                    // Without a hash the archive is never downloaded or extracted; this throw is
                    // caught below and counts as a failed attempt.
                    if (string.IsNullOrEmpty(expectedSha))
                    {
                        throw new InvalidOperationException("Manifesto do .NET sem sha256 (netframe) — download não verificável.");
                    }

                    string sz = sizeBytes > 0 ? GitHubAssets.FormatSize(sizeBytes) : "tamanho desconhecido";
                    L("  A descarregar runtimes .NET 8 (" + sz + ")...");
                    GitHubAssets.DownloadAsset(zipUrl, tmp, log);

                    L("  A verificar integridade (SHA-256)...");
                    // The comparison ignores case, so a manifest hash in upper case still matches
                    // ComputeSha256's lowercase hex.
                    string actualSha = GitHubAssets.ComputeSha256(tmp);
                    if (!string.IsNullOrEmpty(expectedSha) && !string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("SHA-256 não corresponde (esperado " + expectedSha + ", obtido " + actualSha + ").");
                    }
                    L("  Integridade ✓");

                    L("  A extrair runtimes...");
                    // The old folder is deleted only after the hash has passed, so a bad download
                    // leaves the previous contents untouched, while a good one leaves no stale
                    // files behind.
                    if (Directory.Exists(netframeDir)) Directory.Delete(netframeDir, true);
                    Directory.CreateDirectory(netframeDir);
                    ExtractZip(tmp, netframeDir);
                    L("  .NET 8 runtimes prontos ✓");
                    TryDelete(tmp);
                    _ready = true;
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    L("  Falha no download/preparação do .NET: " + ex.Message);
                    TryDelete(tmp);
                }
            }

            // Reached only when every attempt threw; the last failure is kept as the inner
            // exception.
            throw new Exception($"Não foi possível obter os runtimes .NET após {MaxAttempts} tentativas: {last?.Message}", last);
        }

        private static void ExtractZip(string zipPath, string targetDir)
        {
            // Writes only file entries and skips directory entries, so parent folders are created
            // on demand from each file path; forward slashes in entry names become the OS
            // separator, and existing files are overwritten.
            using (var zip = new ZipFile(zipPath))
            {
                foreach (ZipEntry entry in zip)
                {
                    if (!entry.IsFile) continue;
                    string dest = Path.Combine(targetDir, entry.Name.Replace('/', Path.DirectorySeparatorChar));
                    string dir = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    using (var src = zip.GetInputStream(entry))
                    using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        src.CopyTo(dst);
                    }
                }
            }
        }

        private static void TryDelete(string path)
        {
            // Ignores any error, so cleaning up a temp file never replaces the real outcome of the
            // attempt.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
