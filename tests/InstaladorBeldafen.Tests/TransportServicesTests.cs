/*
 * Checks the step 6 rules using only in-memory manifests and TransportServiceInfo objects, with no
 * network. The expected names and the count of eight come from the list GetTransportServices
 * builds.
 */
using System;
using System.Linq;
using InstaladorBeldafen.Functions;
using Xunit;

namespace InstaladorBeldafen.Tests
{
    // Regras do Passo 6: disponibilidade dos serviços, URL direto por arquitetura e o manifesto.
    public class TransportServicesTests
    {
        [Fact]
        public void GetTransportServices_DecidesAvailability()
        {
            // The manifest gives a download only to a service marked as coming soon, which must
            // stay unavailable with no DownloadInfo.
            var manifest = TransportManifest.Parse(
                "{\"schemaVersion\":1,\"services\":{\"guimabus\":{\"url\":\"https://x/guimabus.zip\",\"sha256\":\"ab\"}}}");

            var list = HelpFunctions.GetTransportServices(manifest);
            var byName = list.ToDictionary(s => s.Name);

            Assert.Equal(8, list.Count);
            // "Em breve" ganha ao manifesto
            Assert.False(byName["Guimabus"].Available);
            Assert.Null(byName["Guimabus"].DownloadInfo);
            Assert.False(byName["MobiCovilhã"].Available);
            // URL direto por arquitetura, URL direto genérico e pacote com todas as partes com URL
            Assert.True(byName["Mobiave"].Available);
            Assert.True(byName["TML"].Available);
            Assert.True(byName["Transdev"].Available);
            Assert.Equal(2, byName["Transdev"].Bundle.Length);
        }

        [Fact]
        public void ResolveDirectDownloadUrl_PrefersOsBitnessThenFallsBack()
        {
            // native and other are the values the test expects for this machine's bitness and for
            // the opposite one.
            string native = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            string other  = Environment.Is64BitOperatingSystem ? "x86" : "x64";
            TransportServiceInfo Svc(string x86, string x64, string generic)
                => new TransportServiceInfo { DirectDownloadUrlX86 = x86, DirectDownloadUrlX64 = x64, DirectDownloadUrl = generic };

            Assert.Equal(native, Svc("x86", "x64", "generic").ResolveDirectDownloadUrl());
            // With the native URL missing, the other architecture's URL wins over the generic one.
            Assert.Equal(other, (Environment.Is64BitOperatingSystem ? Svc("x86", null, "generic") : Svc(null, "x64", "generic")).ResolveDirectDownloadUrl());
            // An empty native URL with no other one counts as missing, so the generic URL is used;
            // with no URL at all the result is null.
            Assert.Equal("generic", Svc("", null, "generic").ResolveDirectDownloadUrl());
            Assert.Null(Svc(null, null, null).ResolveDirectDownloadUrl());
        }

        [Fact]
        public void TransportManifest_Parse_ReadsServicesAndToleratesNull()
        {
            var m = TransportManifest.Parse(
                "{\"schemaVersion\":2,\"services\":{\"busway\":{\"version\":\"1.2\",\"url\":\"u\",\"sizeBytes\":42,\"sha256\":\"AB\"}}}");
            Assert.Equal(2, m.SchemaVersion);
            Assert.Equal("1.2", m.Services["busway"].Version);
            Assert.Equal(42, m.Services["busway"].SizeBytes);
            Assert.Equal("AB", m.Services["busway"].Sha256);

            // Parsing the JSON literal null still gives a non-null Services dictionary.
            Assert.NotNull(TransportManifest.Parse("null").Services);
        }
    }
}
