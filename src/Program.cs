/*
 * Entry point of an installer that dispatches on the first command-line argument: /uninstall opens
 * UninstallForm, /selfcheck-i18n writes a text-parity report and exits with a status code, and no
 * argument runs the install wizard. The uninstall and install paths both need an administrator
 * token; without one they relaunch the executable through the runas verb and let the current
 * process end. The install path extracts embedded resources into a new per-run temp folder,
 * exposed as ResourcesDir, while SplashForm shows each extracted entry's name. It then runs
 * FormWizard and deletes that folder when the wizard's message loop ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;

namespace InstaladorBeldafen
{
    static class Program
    {
        // Diretoria raiz por sessão onde são extraídos os ficheiros de instalação.
        public static string ResourcesDir { get; private set; }

        [STAThread]
        static void Main()
        {
            // /uninstall arrancado pelo Windows ao clicar "Desinstalar" no Adicionar/Remover programas
            var args = Environment.GetCommandLineArgs();
            // Only args[1] is inspected, because args[0] from GetCommandLineArgs is the executable
            // path; any further arguments are ignored.
            if (args.Length > 1 && args[1].Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
            {
                // The non-elevated relaunch passes /uninstall again so the elevated copy lands
                // back in this branch, while this unelevated process returns without showing
                // anything.
                if (!IsAdministrator())
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName  = Application.ExecutablePath,
                            Arguments = "/uninstall",
                            Verb      = "runas",
                            UseShellExecute = true,
                        });
                    }
                    catch { /* cancelado pelo UAC */ }
                    return;
                }
                // Visual styles and text rendering must be set before the first form is created,
                // which is why each branch sets them again ahead of Application.Run.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new UninstallForm());
                return;
            }

            // /selfcheck-i18n valida a paridade dos textos PT-PT/EN e termina com código de saída.
            if (args.Length > 1 && args[1].Equals("/selfcheck-i18n", StringComparison.OrdinalIgnoreCase))
            {
                // Validate returns the list of problems; an empty list means both languages are
                // complete.
                var issues = Functions.UiStrings.Validate();
                var report = Path.Combine(Path.GetTempPath(), "i18n-selfcheck.txt");
                var text = issues.Count == 0
                    ? "i18n OK - PT-PT e EN completos."
                    : "i18n PROBLEMAS:\n" + string.Join("\n", issues);
                // A failure to write the report is ignored, so the exit code alone still gives the
                // result: 0 when there are no issues and 1 otherwise.
                try { File.WriteAllText(report, text); } catch { }
                Environment.Exit(issues.Count == 0 ? 0 : 1);
                return;
            }

            // Necessitamos de admin: o instalador regista-se em Program Files e corre serviços Windows
            if (!IsAdministrator())
            {
                try
                {
                    // This relaunch carries no arguments, so the elevated copy takes the install
                    // path; an exception, as when the UAC prompt is refused, just ends this
                    // process.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName  = Application.ExecutablePath,
                        Verb      = "runas",
                        UseShellExecute = true,
                    });
                }
                catch { /* utilizador cancelou o UAC */ }
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Extrai os recursos para uma pasta temporária, preservando os caminhos relativos.
            ResourcesDir = Path.Combine(
                Path.GetTempPath(),
                "BeldafenInst_" + Guid.NewGuid().ToString("N").Substring(0, 12));
            // The folder is the temp path plus BeldafenInst_ and the first 12 of the 32 hex digits
            // of a new GUID, so each run extracts into its own folder.
            Directory.CreateDirectory(ResourcesDir);

            var splash = new SplashForm();
            splash.Show();
            // DoEvents lets the splash paint once before extraction blocks the UI thread.
            Application.DoEvents();

            try
            {
                // transportes and netframe are only created empty here; the LeitorPasses archive
                // is the only resource extracted, into its own subfolder.
                Directory.CreateDirectory(Path.Combine(ResourcesDir, "transportes"));
                ExtractResource("InstaladorBeldafen.embedded.LeitorPasses.zip",
                                Path.Combine(ResourcesDir, "LeitorPasses"), splash);
                Directory.CreateDirectory(Path.Combine(ResourcesDir, "netframe"));
            }
            catch (Exception ex)
            {
                // On any failure the splash is disposed, the error shown and the partly filled
                // folder deleted, and the wizard never starts.
                splash.Dispose();
                MessageBox.Show("Erro ao preparar ficheiros de instalação:\n\n" + ex.Message,
                                "Erro — Assistente BELDAFEN", MessageBoxButtons.OK, MessageBoxIcon.Error);
                try { Directory.Delete(ResourcesDir, true); } catch { }
                return;
            }

            splash.Dispose();

            try
            {
                // Application.Run blocks until the wizard closes; the finally deletes ResourcesDir
                // even if the wizard throws, and deletion errors are ignored.
                Application.Run(new FormWizard());
            }
            finally
            {
                try { Directory.Delete(ResourcesDir, true); } catch { }
            }
        }

        // Extrai um ZIP incorporado para targetDir, criando sub-diretorias de suporte.
        // Os caminhos no ZIP usam separador '/' — convertidos para Path.DirectorySeparatorChar.
        private static void ExtractResource(string resourceName, string targetDir, SplashForm splash)
        {
            // targetDir is created before the resource lookup, so a missing resource returns
            // silently and leaves it existing but empty.
            Directory.CreateDirectory(targetDir);

            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) return;
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Entries with an empty Name are directory entries such as folder/; they
                        // are skipped because each file's parent folders are created from its own
                        // path.
                        if (string.IsNullOrEmpty(entry.Name)) continue;

                        var rel  = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                        var file = Path.Combine(targetDir, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(file));

                        // FileMode.Create overwrites any file already at that path.
                        using (var src  = entry.Open())
                        using (var dest = new FileStream(file, FileMode.Create, FileAccess.Write))
                            src.CopyTo(dest);

                        // Updating the status and pumping messages after each entry keeps the
                        // splash repainting while the UI thread does the copying.
                        splash.SetStatus(entry.Name);
                        Application.DoEvents();
                    }
                }
            }
        }

        /// <summary>
        /// Under UAC, a member of Administrators running with a filtered token gets false here,
        /// which is what sends Main into the runas relaunch.
        /// </summary>
        private static bool IsAdministrator()
        {
            using (var id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    // Janela simples com logotipo enquanto a extração corre
    internal sealed class SplashForm : Form
    {
        private readonly Label _lblStatus;

        internal SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition   = FormStartPosition.CenterScreen;
            Size            = new Size(440, 160);
            // Colours come from FormWizard's static palette so the splash matches the wizard.
            BackColor       = FormWizard.Dark;
            ShowInTaskbar   = false;

            // With no border the form draws its own one-pixel frame; Width - 1 and Height - 1 keep
            // the rectangle's right and bottom edges inside the visible area.
            Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(20, 72, 72), 1f))
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            };

            // Logotipo BELDAFEN
            var pic = new PictureBox
            {
                Location  = new Point(24, 24),
                Size      = new Size(52, 52),
                SizeMode  = PictureBoxSizeMode.StretchImage,
                BackColor = Color.Transparent,
            };
            try
            {
                using (var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("InstaladorBeldafen.resources.beldafen-symbol.png"))
                {
                    if (stream != null)
                    {
                        // The MemoryStream stays undisposed because GDI+ needs the stream open for
                        // the lifetime of an Image created from it, while copying lets the
                        // resource stream close.
                        var ms = new MemoryStream();
                        stream.CopyTo(ms);
                        pic.Image = Image.FromStream(ms);
                    }
                }
            }
            catch { /* imagem em falta é aceitável */ }

            var lblTitle = new Label
            {
                Text      = "Assistente de Instalação BELDAFEN",
                Location  = new Point(90, 26),
                Size      = new Size(330, 22),
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = FormWizard.Fg,
                BackColor = Color.Transparent,
                AutoSize  = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            };

            var lblSubtitle = new Label
            {
                Text      = "A preparar instalação...",
                Location  = new Point(90, 52),
                Size      = new Size(330, 20),
                Font      = new Font("Segoe UI", 9f),
                ForeColor = FormWizard.Accent,
                BackColor = Color.Transparent,
                AutoSize  = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            };

            // This is the only control that changes after construction, through SetStatus.
            _lblStatus = new Label
            {
                Text      = "",
                Location  = new Point(24, 96),
                Size      = new Size(392, 18),
                Font      = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(106, 154, 154),
                BackColor = Color.Transparent,
                AutoSize  = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            };

            // Marquee style animates without a value, since the number of entries is not tracked.
            var pb = new ProgressBar
            {
                Location              = new Point(24, 124),
                Size                  = new Size(392, 6),
                Style                 = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 25,
            };

            Controls.AddRange(new Control[] { pic, lblTitle, lblSubtitle, _lblStatus, pb });
        }

        internal void SetStatus(string fileName)
        {
            _lblStatus.Text = fileName;
            // Refresh repaints the label at once instead of waiting for the message loop.
            _lblStatus.Refresh();
        }
    }
}
