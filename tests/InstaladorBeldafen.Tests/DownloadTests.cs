/*
 * Tests the download paths against a TestHttpServer on loopback: direct package downloads with
 * extraction of password-protected zips, redirect following with the bearer token kept off
 * redirected requests, and release lookups through a GitHub-style API whose base comes from the
 * BELDAFEN_GITHUB_API variable. Zip builds the archives in memory. ServeRelease wires each
 * release's JSON, asset redirect and file routes, so every asset download goes through the same
 * two-step chain. Tests that set environment variables restore them in finally blocks, because the
 * variables are process-wide.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using InstaladorBeldafen.Functions;
using Xunit;

namespace InstaladorBeldafen.Tests
{
    // Downloads dos serviços e dos runtimes .NET, contra um servidor HTTP do próprio teste.
    public class DownloadTests
    {
        /// <summary>
        /// Builds a zip in memory: a null password gives plain entries, and any other password
        /// encrypts them. The archive is complete only once the using block disposes the
        /// ZipOutputStream. IsStreamOwner = false keeps that disposal from closing ms, and ToArray
        /// comes after the block.
        /// </summary>
        private static byte[] Zip(string password, params (string Name, string Text)[] entries)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipOutputStream(ms) { IsStreamOwner = false, Password = password })
            {
                foreach (var (name, text) in entries)
                {
                    zip.PutNextEntry(new ZipEntry(name));
                    var b = Encoding.UTF8.GetBytes(text);
                    zip.Write(b, 0, b.Length);
                }
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Reads the downloader's private ZipPassword constant by reflection, so the test archives
        /// are encrypted with the password it decrypts with. GetRawConstantValue works here because
        /// the field is a const.
        /// </summary>
        private static string TransportZipPassword =>
            (string)typeof(TransportDownloader).GetField("ZipPassword", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();

        [Fact]
        public void DownloadAndExtract_DirectUrl_ExtractsEncryptedPackageAndRefusesEscapingEntries()
        {
            using var server = new TestHttpServer();
            byte[] good = Zip(TransportZipPassword, ("WorkerBusWayService.exe", "svc"), ("cfg/app.json", "{}"));
            byte[] evil = Zip(TransportZipPassword, ("../escaped.txt", "x"));
            server.Routes["/AutoInstalador/BusWay.zip"] = ctx => TestHttpServer.Send(ctx, good);
            server.Routes["/AutoInstalador/Evil.zip"] = ctx => TestHttpServer.Send(ctx, evil);
            string transportDir = TestHost.NewTempDir();

            // The package is extracted into a folder named by DirectoryName under transportDir, so
            // the checks below look there, including at the nested cfg/app.json entry.
            var svc = new TransportServiceInfo { DisplayName = "BusWay", DirectoryName = "busway", DirectDownloadUrl = server.BaseUrl + "/AutoInstalador/BusWay.zip" };
            TransportDownloader.DownloadAndExtract(svc, transportDir, null);

            Assert.Equal("svc", File.ReadAllText(Path.Combine(transportDir, "busway", "WorkerBusWayService.exe")));
            Assert.True(File.Exists(Path.Combine(transportDir, "busway", "cfg", "app.json")));
            // No <DirectoryName>.download.zip may remain in transportDir after a successful
            // extraction.
            Assert.False(File.Exists(Path.Combine(transportDir, "busway.download.zip")));

            var bad = new TransportServiceInfo { DisplayName = "Evil", DirectoryName = "evil", DirectDownloadUrl = server.BaseUrl + "/AutoInstalador/Evil.zip" };
            var log = new StringBuilder();
            // From transportDir/evil the entry ../escaped.txt would resolve to
            // transportDir/escaped.txt. The call must throw, log the out-of-folder message and
            // write nothing at that path.
            Assert.ThrowsAny<Exception>(() => TransportDownloader.DownloadAndExtract(bad, transportDir, m => log.AppendLine(m)));
            Assert.Contains("fora da pasta de destino", log.ToString());
            Assert.False(File.Exists(Path.Combine(transportDir, "escaped.txt")));
        }

        [Fact]
        public void DownloadDirect_FollowsRedirects_AndGetFollowingRedirect_SendsTokenOnFirstRequestOnly()
        {
            using var server = new TestHttpServer();
            // The chain mixes a relative redirect (/a to /b) with an absolute one (/b to the full
            // /file URL), so DownloadDirect has to resolve both forms.
            server.Routes["/a"] = TestHttpServer.Redirect("/b");
            server.Routes["/b"] = TestHttpServer.Redirect(server.BaseUrl + "/file");
            server.Routes["/file"] = ctx => TestHttpServer.Send(ctx, Encoding.ASCII.GetBytes("payload"));
            string dest = Path.Combine(TestHost.NewTempDir(), "f.bin");

            GitHubAssets.DownloadDirect(server.BaseUrl + "/a", dest, null);
            Assert.Equal("payload", File.ReadAllText(dest));

            // Keeps only the requests of the token-carrying call below, so the order check
            // compares exactly /b and /file.
            server.Requests.Clear();
            string token = Environment.GetEnvironmentVariable("BELDAFEN_GITHUB_TOKEN");
            Environment.SetEnvironmentVariable("BELDAFEN_GITHUB_TOKEN", "token-de-teste");
            try
            {
                using (var resp = GitHubAssets.GetFollowingRedirect(server.BaseUrl + "/b", "application/octet-stream"))
                    Assert.Equal("payload", resp.Content.ReadAsStringAsync().Result);
            }
            finally { Environment.SetEnvironmentVariable("BELDAFEN_GITHUB_TOKEN", token); }
            // The bearer token goes on the first request (/b) and is absent on /file, which is
            // reached through the redirect.
            Assert.Equal(new[] { "/b", "/file" }, server.Requests.Select(r => r.Path));
            Assert.Equal("Bearer token-de-teste", server.Requests[0].Authorization);
            Assert.Null(server.Requests[1].Authorization);
        }

        // Um release com os seus assets, servido como a API do GitHub o serve.
        private static void ServeRelease(TestHttpServer server, string owner, string repo, string tag, params (string Name, Func<byte[]> Body)[] assets)
        {
            // Each asset's url points at /assets/<tag>/<name>, which redirects to
            // /files/<tag>/<name>, the same two steps a real asset download takes.
            string json = "{\"assets\":[" + string.Join(",", assets.Select(a =>
                $"{{\"name\":\"{a.Name}\",\"url\":\"{server.BaseUrl}/assets/{tag}/{a.Name}\"}}")) + "]}";
            server.Routes[$"/repos/{owner}/{repo}/releases/tags/{tag}"] = ctx => TestHttpServer.Send(ctx, Encoding.UTF8.GetBytes(json));
            foreach (var (name, body) in assets)
            {
                server.Routes[$"/assets/{tag}/{name}"] = TestHttpServer.Redirect($"{server.BaseUrl}/files/{tag}/{name}");
                // body() runs on every request, so a test can change what an asset serves between
                // calls by changing a variable the delegate captures.
                server.Routes[$"/files/{tag}/{name}"] = ctx => TestHttpServer.Send(ctx, body());
            }
        }

        [Fact]
        public void DownloadManifest_ReadsServicesFromTheRelease()
        {
            using var server = new TestHttpServer();
            ServeRelease(server, "sample-owner", "beldafen-transportes-dist", "transportes-latest",
                ("manifest.json", () => Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"services\":{\"tml\":{\"url\":\"tml.zip\"}}}")));
            // DownloadManifest takes its API base from BELDAFEN_GITHUB_API, here the test server;
            // the finally block clears the variable again.
            Environment.SetEnvironmentVariable("BELDAFEN_GITHUB_API", server.BaseUrl);
            try
            {
                var manifest = TransportDownloader.DownloadManifest();
                Assert.Equal("tml.zip", manifest.Services["tml"].Url);
            }
            finally { Environment.SetEnvironmentVariable("BELDAFEN_GITHUB_API", null); }
        }

        [Fact]
        public void EnsureNetframe_RefusesBadHashThreeTimes_ThenExtractsVerifiedZip()
        {
            using var server = new TestHttpServer();
            byte[] zip = Zip(null, ("DotNet8.0X86/VC_redist.x86.exe", "vc"), ("DotNet8.0X86/dotnet-runtime-8.0.0-win-x86.exe", "rt"));
            // sha starts as four characters, which cannot equal a 64-digit SHA-256 digest. The
            // manifest delegate captures this variable, so the first EnsureNetframe call sees a
            // mismatch.
            string sha = "0000";
            ServeRelease(server, "example-dist-owner", "beldafen-transportes-dist", "dotnet-latest",
                ("manifest.json", () => Encoding.UTF8.GetBytes($"{{\"netframe\":{{\"sha256\":\"{sha}\",\"sizeBytes\":{zip.Length}}}}}")),
                ("netframe.zip", () => zip));
            Environment.SetEnvironmentVariable("BELDAFEN_GITHUB_API", server.BaseUrl);
            string netframe = Path.Combine(TestHost.NewTempDir(), "netframe");
            var tempBefore = Directory.GetFiles(Path.GetTempPath(), "netframe.*.zip");
            try
            {
                var log = new StringBuilder();
                Assert.ThrowsAny<Exception>(() => DotNetDownloader.EnsureNetframe(netframe, m => log.AppendLine(m)));
                // The download is refused three times, each with one mismatch line in the log,
                // before the call throws.
                Assert.Equal(3, log.ToString().Split('\n').Count(l => l.Contains("SHA-256 não corresponde")));
                // After the refusals no extra netframe.*.zip may be left in the temp folder, and
                // no netframe folder may exist.
                Assert.Equal(tempBefore, Directory.GetFiles(Path.GetTempPath(), "netframe.*.zip"));
                Assert.False(Directory.Exists(netframe));

                // Assigning the real digest here changes the next manifest response through the
                // captured variable; the hex stays upper case.
                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                    sha = BitConverter.ToString(sha256.ComputeHash(zip)).Replace("-", "");
                // With a matching hash the zip is extracted into netframe and keeps its
                // DotNet8.0X86 folder.
                DotNetDownloader.EnsureNetframe(netframe, null);
                Assert.Equal("rt", File.ReadAllText(Path.Combine(netframe, "DotNet8.0X86", "dotnet-runtime-8.0.0-win-x86.exe")));
            }
            finally { Environment.SetEnvironmentVariable("BELDAFEN_GITHUB_API", null); }
        }
    }
}
