/*
 * Checks that legacy detection and removal touch only a legacy shortcut on the desktop and a
 * legacy app folder in the shared Apps\2.0 store, and leave a look-alike shortcut and folder in
 * place. A random eight-character id keeps the names unique, and the finally block removes
 * everything the test made.
 */
using System;
using System.IO;
using InstaladorBeldafen.Functions;
using Xunit;

namespace InstaladorBeldafen.Tests
{
    // Passo 5 e a limpeza do Passo 7: atalhos legados (sem WScript.Shell, como sob Mono, só os .url)
    // e a aplicação ClickOnce legada no armazenamento partilhado Apps\2.0.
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
            string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0", id);
            string otherApp = Path.Combine(store, "outr..tion_" + id), legacyApp = Path.Combine(store, "beld..tion_" + id);
            File.WriteAllText(other, "[InternetShortcut]\nURL=https://example.org\n");
            Directory.CreateDirectory(otherApp);
            try
            {
                // With only the other shortcut and folder present, nothing counts as legacy.
                Assert.False(HelpFunctions.HasLegacyArtifacts());

                // The legacy shortcut differs from the other one in both its name prefix and its
                // URL, and the legacy folder differs in its name prefix.
                File.WriteAllText(legacy, "[InternetShortcut]\nURL=https://beldafen.example/Beldafen.Apps.Payments.WebWrapper\n");
                Directory.CreateDirectory(legacyApp);
                Assert.True(HelpFunctions.HasLegacyArtifacts());

                HelpFunctions.RemoveLegacyArtifacts(null);

                Assert.False(File.Exists(legacy));
                Assert.True(File.Exists(other));
                Assert.False(Directory.Exists(legacyApp));
                Assert.True(Directory.Exists(otherApp));
            }
            finally
            {
                // File.Delete does not throw for a missing file, so this cleanup also works after
                // a failed assertion.
                File.Delete(other); File.Delete(legacy);
                if (Directory.Exists(store)) Directory.Delete(store, true);
            }
        }
    }
}
