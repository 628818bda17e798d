/*
 * Reads one release through the GitHub REST API with a single shared HttpClient and downloads
 * files with progress logging. Authenticated calls go through SendAuthed. GetFollowingRedirect
 * sends the authenticated request and then follows one redirect without the Authorization header,
 * which works because the client never follows redirects on its own. DownloadDirect instead walks
 * up to five redirects with no token, for public links. Every call blocks on its async result, and
 * ComputeSha256 and FormatSize supply the hash and size text that the runtime download uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace InstaladorBeldafen.Functions
{
    /// <summary>
    /// Acesso a assets de um Release do repositório privado de distribuição
    /// via a API do GitHub (autenticada).
    /// </summary>
    public static class GitHubAssets
    {
        // Token de leitura — somente para descarregar os instaladores do repositório de distribuição privado.
        // Vem da definição BELDAFEN_GITHUB_TOKEN, para não ficar incorporado no executável.
        private static string Token => Environment.GetEnvironmentVariable("BELDAFEN_GITHUB_TOKEN");

        /// <summary>
        /// One client serves every call; its handler has automatic redirects turned off, and each
        /// method here relies on that to see the 3xx responses itself.
        /// </summary>
        private static readonly HttpClient Http;

        static GitHubAssets()
        {
            try
            {
                // Adds TLS 1.2 to the protocols already enabled without removing any; errors are
                // ignored so the static constructor cannot fail at this step.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch { }

            // Sem redirecionamento automático: o redirect é seguido manualmente para
            // não mandar o token para o destino do redirect.
            Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // Applies to every request sent through this shared client.
            Http.Timeout = TimeSpan.FromMinutes(10);
            // The GitHub API rejects requests that have no User-Agent, so one is set once for all
            // requests.
            Http.DefaultRequestHeaders.Add("User-Agent", "InstaladorBeldafen");
        }

        /// <summary>Devolve o mapa nome-do-asset → URL da API de todos os assets do Release.</summary>
        public static Dictionary<string, string> GetAssetUrls(string owner, string repo, string tag)
        {
            // Looks the release up by its tag name rather than by id.
            // BELDAFEN_GITHUB_API aponta a API para outro servidor (por omissão, a do GitHub).
            string api = Environment.GetEnvironmentVariable("BELDAFEN_GITHUB_API") ?? "https://api.github.com";
            string url = api.TrimEnd('/') + "/repos/" + owner + "/" + repo + "/releases/tags/" + tag;
            using (var resp = SendAuthed(url, "application/vnd.github+json"))
            {
                resp.EnsureSuccessStatusCode();
                var json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var obj = JObject.Parse(json);
                // Keys ignore case, so a lookup such as manifest.json matches whatever case the
                // asset has; if two assets share a name, the last URL wins.
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (obj["assets"] is JArray arr)
                {
                    foreach (var a in arr)
                    {
                        // Stores the asset's API url, not its browser link; requesting it with an
                        // octet-stream Accept header returns the file itself.
                        map[(string)a["name"]] = (string)a["url"];
                    }
                }
                // Returns an empty map when the release has no assets array; callers decide which
                // names they require.
                return map;
            }
        }

        /// <summary>Descarrega um asset (via API, com token) seguindo o redirect para o download direto.</summary>
        public static void DownloadAsset(string assetApiUrl, string destPath, Action<string> log)
        {
            // Expects an asset API URL, because the token is sent on the first request only.
            using (var resp = GetFollowingRedirect(assetApiUrl, "application/octet-stream"))
            {
                var total = resp.Content.Headers.ContentLength;
                using (var stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (var fs = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Progress is logged in 10-point steps: with a 1000-byte total, reading 250
                    // bytes gives 25%, which is logged because 25 >= -1 + 10, and the next log
                    // then needs 35%. Without a Content-Length nothing is logged.
                    var buffer = new byte[81920];
                    long downloaded = 0;
                    int lastPct = -1;
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fs.Write(buffer, 0, read);
                        downloaded += read;
                        if (total.HasValue && total.Value > 0)
                        {
                            // The multiplication is done in long before dividing, so large files
                            // do not overflow int.
                            int pct = (int)(downloaded * 100 / total.Value);
                            if (pct >= lastPct + 10)
                            {
                                lastPct = pct;
                                log?.Invoke($"    {pct}%");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Download directo, sem token — para URLs públicas.
        /// Também segue o redirect manualmente (destino pode ser outro CDN).
        /// </summary>
        public static void DownloadDirect(string url, string destPath, Action<string> log)
        {
            HttpResponseMessage resp = null;
            string current = url;
            // hop counts the redirects followed: a 3xx with a Location is followed on hops 0 to 4,
            // so up to five redirects; a sixth 3xx falls through to EnsureSuccessStatusCode, which
            // throws.
            for (int hop = 0; ; hop++)
            {
                var req = new HttpRequestMessage(HttpMethod.Get, current);
                resp = Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                int code = (int)resp.StatusCode;
                if (code >= 300 && code < 400 && resp.Headers.Location != null && hop < 5)
                {
                    var loc = resp.Headers.Location;
                    current = loc.IsAbsoluteUri ? loc.ToString() : new Uri(new Uri(current), loc).ToString();
                    // Each intermediate response is disposed before the next request so its
                    // connection is released.
                    resp.Dispose();
                    continue;
                }
                try { resp.EnsureSuccessStatusCode(); } catch { resp.Dispose(); throw; }
                break;
            }

            // Uses the same 10-point progress loop as DownloadAsset, applied to the final
            // non-redirect response.
            using (resp)
            {
                var total = resp.Content.Headers.ContentLength;
                using (var stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (var fs = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long downloaded = 0;
                    int lastPct = -1;
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fs.Write(buffer, 0, read);
                        downloaded += read;
                        if (total.HasValue && total.Value > 0)
                        {
                            int pct = (int)(downloaded * 100 / total.Value);
                            if (pct >= lastPct + 10)
                            {
                                lastPct = pct;
                                log?.Invoke($"    {pct}%");
                            }
                        }
                    }
                }
            }
        }

        private static HttpResponseMessage SendAuthed(string url, string accept)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            // Every request through here carries the bearer token; this method does not check the
            // status, so each caller does.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            req.Headers.TryAddWithoutValidation("Accept", accept);
            req.Headers.TryAddWithoutValidation("X-GitHub-Api-Version", "2022-11-28");
            return Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Segue o redirect manualmente: só o primeiro pedido (api.github.com) autentica;
        /// o pedido ao destino do redirect vai sem Authorization.
        /// </summary>
        public static HttpResponseMessage GetFollowingRedirect(string url, string accept)
        {
            var resp = SendAuthed(url, accept);
            int code = (int)resp.StatusCode;
            // Follows only the one Location the API returns; if that target answers with another
            // 3xx, EnsureSuccessStatusCode throws.
            if (code >= 300 && code < 400 && resp.Headers.Location != null)
            {
                var loc = resp.Headers.Location;
                resp.Dispose();
                // The follow-up request is built fresh, so it carries only the client's default
                // User-Agent, with no Authorization or Accept header.
                var follow = new HttpRequestMessage(HttpMethod.Get, loc);
                resp = Http.SendAsync(follow, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
            }
            try { resp.EnsureSuccessStatusCode(); } catch { resp.Dispose(); throw; }
            return resp;
        }

        public static string ComputeSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                var hash = sha.ComputeHash(fs);
                // Produces 64 lowercase hex characters with no separators, the form that is
                // compared against the manifest.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        public static string FormatSize(long bytes)
        {
            if (bytes <= 0) return "tamanho desconhecido";
            // 1048576 is 1024 * 1024: 5,242,880 bytes shows as 5.0 MB, and 512,000 bytes, being
            // under 1 MB, shows as 500 KB.
            double mb = bytes / 1048576.0;
            return mb >= 1 ? $"{mb:F1} MB" : $"{bytes / 1024.0:F0} KB";
        }
    }
}
