/*
 * Runs the built installer with /selfcheck-i18n and expects exit code 0 and a temp-folder report
 * saying both languages are complete.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace InstaladorBeldafen.Tests
{
    public class SelfCheckTests
    {
        [Fact]
        public void SelfCheckI18n_ExitsZeroAndWritesReport()
        {
            string report = Path.Combine(Path.GetTempPath(), "i18n-selfcheck.txt");
            File.Delete(report);

            var (code, _) = TestHost.RunExe("/selfcheck-i18n");

            Assert.Equal(0, code);
            Assert.Equal("i18n OK - PT-PT e EN completos.", File.ReadAllText(report));
        }
    }
}
