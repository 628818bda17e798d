/*
 * Round-trips the install record that the uninstaller reads. It is cleared, filled with the
 * shortcut flag, two services and the logo driver flag, read back, and cleared again by
 * UnregisterFromControlPanel.
 */
using System.Linq;
using InstaladorBeldafen.Functions;
using Xunit;

namespace InstaladorBeldafen.Tests
{
    // O registo de instalação que o desinstalador lê (no registo do Mono, em ficheiros).
    public class InstallRecordTests
    {
        [Fact]
        public void RecordedInstall_IsReadBackAndRemovedByUnregister()
        {
            // Clears anything left by earlier runs, so the first read starts empty.
            HelpFunctions.UnregisterFromControlPanel();
            Assert.False(HelpFunctions.ReadInstallRecord().ShortcutsInstalled);

            HelpFunctions.RecordShortcutsInstalled();
            HelpFunctions.RecordServiceInstalled("BeldafenTransdev", "transdev");
            HelpFunctions.RecordServiceInstalled("BeldafenAmiTransdev", "transdevv2");
            // Recording the same service and folder pair a second time must not add another entry,
            // so the expected list has two.
            HelpFunctions.RecordServiceInstalled("BeldafenTransdev", "transdev");
            HelpFunctions.RecordLogoDriverInstalled();

            var rec = HelpFunctions.ReadInstallRecord();
            Assert.True(rec.ShortcutsInstalled);
            Assert.True(rec.LogoDriverInstalled);
            // Sorted before the comparison, because the order of the record's services is not
            // asserted.
            Assert.Equal(new[] { "BeldafenAmiTransdev:transdevv2", "BeldafenTransdev:transdev" },
                         rec.Services.Select(s => s.ServiceName + ":" + s.DirName).OrderBy(s => s));

            HelpFunctions.UnregisterFromControlPanel();
            rec = HelpFunctions.ReadInstallRecord();
            Assert.False(rec.ShortcutsInstalled);
            Assert.False(rec.LogoDriverInstalled);
            Assert.Empty(rec.Services);
        }
    }
}
