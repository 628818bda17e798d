/*
 * Stand-in for the two download servers the installer uses and that can't be had here: the GitHub
 * Releases API (release by tag, asset download by redirect) and the direct-download host of the
 * transport packages. It builds its content from the folders of stubs/server/content and serves it on
 * 127.0.0.1:
 *   GET /repos/{owner}/{repo}/releases/tags/{tag}    the release's JSON: assets with name and API url
 *   GET /repos/{owner}/{repo}/releases/assets/{tag}/{name}
 *       with "Accept: application/octet-stream" and a bearer token: a redirect to the file's address
 *   GET /download/{owner}/{repo}/{tag}/{name}        the file, refused when an Authorization is sent
 *   GET /AutoInstalador/{name}                       a direct-download file
 * Content: each folder in content/direct becomes AutoInstalador/<folder>.zip, encrypted as
 * TransportDownloader.ExtractEncryptedZip reads it; each release folder content/releases/owner/repo/tag
 * serves its files as assets, each of its subfolders as <subfolder>.zip, and, when it has no
 * manifest.json, one that gives each zip's sha256 and sizeBytes.
 * Usage: mono ReleaseServer.exe <content folder> <output folder> <port>
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using InstaladorBeldafen.Functions;

static class ReleaseServer
{
    static string _www, _base;

    static int Main(string[] args)
    {
        string content = args[0];
        _www = args[1];
        _base = "http://127.0.0.1:" + args[2];
        Build(content);

        var listener = new HttpListener();
        listener.Prefixes.Add(_base + "/");
        listener.Start();
        Console.WriteLine("A servir " + _www + " em " + _base);
        while (true)
        {
            var ctx = listener.GetContext();
            try { Handle(ctx); }
            catch (Exception ex) { ctx.Response.StatusCode = 500; Console.WriteLine(ex.Message); }
            Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} -> {ctx.Response.StatusCode}");
            ctx.Response.Close();
        }
    }

    // ── Conteúdo ────────────────────────────────────────────────────────────

    static void Build(string content)
    {
        if (Directory.Exists(_www)) Directory.Delete(_www, true);
        string direct = Path.Combine(_www, "AutoInstalador");
        Directory.CreateDirectory(direct);
        string password = (string)typeof(TransportDownloader)
            .GetField("ZipPassword", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
        foreach (string pkg in Directory.GetDirectories(Path.Combine(content, "direct")))
            Zip(pkg, Path.Combine(direct, Path.GetFileName(pkg) + ".zip"), password);

        string releases = Path.Combine(content, "releases");
        foreach (string tagDir in Directory.GetDirectories(releases, "*", SearchOption.AllDirectories)
                                           .Where(d => Depth(releases, d) == 3))
        {
            string outDir = Path.Combine(_www, "releases", tagDir.Substring(releases.Length + 1));
            Directory.CreateDirectory(outDir);
            foreach (string f in Directory.GetFiles(tagDir)) File.Copy(f, Path.Combine(outDir, Path.GetFileName(f)));
            var entries = new StringBuilder();
            foreach (string sub in Directory.GetDirectories(tagDir))
            {
                string zip = Path.Combine(outDir, Path.GetFileName(sub) + ".zip");
                Zip(sub, zip, null);
                if (entries.Length > 0) entries.Append(",\n");
                entries.Append($"  \"{Path.GetFileName(sub)}\": {{ \"sha256\": \"{Sha256(zip)}\", \"sizeBytes\": {new FileInfo(zip).Length} }}");
            }
            string manifest = Path.Combine(outDir, "manifest.json");
            if (!File.Exists(manifest)) File.WriteAllText(manifest, "{\n" + entries + "\n}\n");
        }
    }

    static int Depth(string root, string dir) => dir.Substring(root.Length).Count(c => c == Path.DirectorySeparatorChar);

    static void Zip(string folder, string zipPath, string password)
    {
        using (var zip = new ZipOutputStream(File.Create(zipPath)) { Password = password })
        {
            foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                zip.PutNextEntry(new ZipEntry(f.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/')));
                using (var src = File.OpenRead(f)) src.CopyTo(zip);
            }
        }
    }

    static string Sha256(string path)
    {
        using (var sha = SHA256.Create())
        using (var fs = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    // ── Pedidos ─────────────────────────────────────────────────────────────

    static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string[] p = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        bool authed = (req.Headers["Authorization"] ?? "").StartsWith("Bearer ");

        if (p.Length == 6 && p[0] == "repos" && p[3] == "releases" && p[4] == "tags")
        {
            string dir = Path.Combine(_www, "releases", p[1], p[2], p[5]);
            // Without a bearer token this stub answers 404 for any release, while GitHub serves
            // releases of public repositories without one.
            if (!authed || !Directory.Exists(dir)) { Json(ctx, 404, "{\"message\":\"Not Found\"}"); return; }
            // The release JSON here holds only tag_name and each asset's name, size and url, and
            // asset urls end in tag and file name; GitHub's release JSON has many more fields and
            // addresses an asset by its numeric id.
            string assets = string.Join(",", Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).Select(n =>
                $"{{\"name\":\"{n}\",\"size\":{new FileInfo(Path.Combine(dir, n)).Length}," +
                $"\"url\":\"{_base}/repos/{p[1]}/{p[2]}/releases/assets/{p[5]}/{Uri.EscapeDataString(n)}\"}}"));
            Json(ctx, 200, $"{{\"tag_name\":\"{p[5]}\",\"assets\":[{assets}]}}");
        }
        else if (p.Length == 7 && p[0] == "repos" && p[3] == "releases" && p[4] == "assets")
        {
            string file = Path.Combine(_www, "releases", p[1], p[2], p[5], p[6]);
            if (!authed || !File.Exists(file)) { Json(ctx, 404, "{\"message\":\"Not Found\"}"); return; }
            // Without Accept: application/octet-stream this stub answers 415, unlike GitHub, which
            // then returns the asset's JSON metadata.
            if ((req.Headers["Accept"] ?? "") != "application/octet-stream") { Json(ctx, 415, "{\"message\":\"Use Accept: application/octet-stream\"}"); return; }
            ctx.Response.StatusCode = 302;
            ctx.Response.RedirectLocation = $"{_base}/download/{p[1]}/{p[2]}/{p[5]}/{Uri.EscapeDataString(p[6])}";
        }
        else if (p.Length == 5 && p[0] == "download")
        {
            if (req.Headers["Authorization"] != null) { Json(ctx, 400, "{\"message\":\"Only one auth mechanism allowed\"}"); return; }
            SendFile(ctx, Path.Combine(_www, "releases", p[1], p[2], p[3], p[4]));
        }
        else if (p.Length == 2 && p[0] == "AutoInstalador")
            SendFile(ctx, Path.Combine(_www, "AutoInstalador", p[1]));
        else
            ctx.Response.StatusCode = 404;
    }

    static void SendFile(HttpListenerContext ctx, string path)
    {
        if (!File.Exists(path)) { ctx.Response.StatusCode = 404; return; }
        ctx.Response.ContentType = "application/octet-stream";
        ctx.Response.ContentLength64 = new FileInfo(path).Length;
        using (var fs = File.OpenRead(path)) fs.CopyTo(ctx.Response.OutputStream);
    }

    static void Json(HttpListenerContext ctx, int status, string body)
    {
        byte[] b = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = b.Length;
        ctx.Response.OutputStream.Write(b, 0, b.Length);
    }
}
