using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using InstaladorBeldafen.Functions;
using Xunit;

namespace InstaladorBeldafen.Tests
{
    // Impressora e serviços através do anfitrião (aqui, os stand-ins de stubs/: spooler, sc, powershell).
    public class HostStandInTests
    {
        private static readonly string State = Environment.GetEnvironmentVariable("BELDAFEN_STUB_STATE") ?? "/var/lib/beldafen-stubs";
        private const string ReceiptQueue = "Recibos80";

        private static string PrinterRecord => Path.Combine(State, "printers", HelpFunctions.PrinterName + ".printer");

        [Fact]
        public void CreateOrReuseBeldafenPrinter_ClonesReceiptQueueWithPaper_AndRemoveDeletesIt()
        {
            // PaperSize dimensions are in hundredths of an inch, and multiplying by 0.254 gives
            // millimetres: 315 gives 80.01 mm and 1169 gives 296.9 mm, both within 1 mm of 80 ×
            // 297. First throws if the receipt queue offers no such size.
            PaperSize paper = new PrinterSettings { PrinterName = ReceiptQueue }.PaperSizes.Cast<PaperSize>()
                .First(p => Math.Abs(p.Width * 0.254 - 80) < 1 && Math.Abs(p.Height * 0.254 - 297) < 1);

            for (int run = 0; run < 2; run++)   // a segunda execução reutiliza/recria a existente
            {
                string error = HelpFunctions.CreateOrReuseBeldafenPrinter(ReceiptQueue, paper.PaperName, 80, 297, null);
                Assert.Null(error);
            }

            string record = File.ReadAllText(PrinterRecord);
            Assert.Contains("driver=Generic Receipt Printer 80mm\n", record);
            Assert.Contains("port=cups-pdf:/\n", record);
            Assert.Contains("form=" + paper.PaperName + "\n", record);

            HelpFunctions.RemoveBeldafenPrinter(null);
            Assert.False(File.Exists(PrinterRecord));
        }

        [Fact]
        public void CreateOrReuseBeldafenPrinter_UnknownSourcePrinter_ReturnsMessage()
        {
            string error = HelpFunctions.CreateOrReuseBeldafenPrinter("Nao Existe", "A4", 210, 297, null);
            Assert.StartsWith("Não foi possível aceder à impressora de origem.", error);
        }

        [Fact]
        public void InstallTransportService_RegistersAndStarts_UninstallRemovesServiceAndFolder()
        {
            string root = TestHost.NewTempDir(), package = TestHost.NewTempDir();
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = root;   // sob Mono a pasta Program Files é relativa
            try
            {
                // The Logs subfolder is put in the package only to check that it is not copied
                // into the installed folder.
                Directory.CreateDirectory(Path.Combine(package, "tml", "Logs"));
                File.WriteAllText(Path.Combine(package, "tml", "Beldafen.API.WorkerTMLService.exe"), "svc");
                File.WriteAllText(Path.Combine(package, "tml", "appsettings.json"), "{}");
                // Takes the service definition from the list built without a manifest.
                var svc = HelpFunctions.GetTransportServices(null).First(s => s.Name == "TML");
                var log = new System.Text.StringBuilder();

                HelpFunctions.InstallTransportService(svc, package, Path.Combine(package, "netframe"), m => log.AppendLine(m));

                string destDir = Path.Combine(HelpFunctions.BeldafenTransportDir, "tml");
                Assert.True(File.Exists(Path.Combine(destDir, "appsettings.json")));
                Assert.False(Directory.Exists(Path.Combine(destDir, "Logs")));
                // The service record file is named after the service name, and its binpath line
                // holds the quoted path of the installed exe.
                string service = File.ReadAllText(Path.Combine(State, "services", "BeldafenTML.service"));
                Assert.Contains("binpath=\"" + Path.Combine(destDir, "Beldafen.API.WorkerTMLService.exe") + "\"\n", service);
                Assert.Contains("start=auto\n", service);
                Assert.Contains("state=RUNNING\n", service);
                Assert.Contains("sc start ✓", log.ToString());

                // Uninstalling must remove both the service record and the installed folder.
                HelpFunctions.UninstallTransportService("BeldafenTML", "tml", null);
                Assert.False(File.Exists(Path.Combine(State, "services", "BeldafenTML.service")));
                Assert.False(Directory.Exists(destDir));
            }
            finally { Environment.CurrentDirectory = cwd; }
        }
    }
}
