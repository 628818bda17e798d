using System;
using System.IO;
using InstaladorBeldafen.Functions;
using Xunit;

namespace InstaladorBeldafen.Tests
{
    // Passo 5 e a limpeza do Passo 7: atalhos legados (sem WScript.Shell, como sob Mono, só os .url).
    public class LegacyCleanupTests
    {
        [Fact]
        public void LegacyShortcut_IsDetectedAndRemoved_OthersStay()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string legacy = Path.Combine(desktop, "Pagamentos-" + id + ".url");
            string other = Path.Combine(desktop, "Outro-" + id + ".url");
            File.WriteAllText(other, "[InternetShortcut]\nURL=https://example.org\n");
            File.WriteAllText(legacy, "[InternetShortcut]\nURL=https://beldafen.example/Beldafen.Apps.Payments.WebWrapper\n");
            try
            {
                Assert.True(HelpFunctions.HasLegacyArtifacts());

                HelpFunctions.RemoveLegacyArtifacts(null);

                Assert.False(File.Exists(legacy));
                Assert.True(File.Exists(other));
            }
            finally { File.Delete(other); File.Delete(legacy); }
        }
    }
}
