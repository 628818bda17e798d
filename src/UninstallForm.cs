/*
 * Uninstall window that reads the install record once, offers one checkbox per removable component
 * and runs the chosen removals on a background task. The shortcuts, services and driver boxes
 * start checked and enabled only when the record lists that component, while the printer and
 * self-unregistration boxes are always available. After confirmation SetBusy locks the controls
 * and the task calls the HelpFunctions routines in a fixed order: printer, shortcuts, services,
 * driver note, Control Panel entry. Each step reports through Log, which marshals every message
 * onto the UI thread. OnUninstallComplete then turns Cancel into Close and, if self-removal was
 * chosen, schedules deletion of the installed executable.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using InstaladorBeldafen.Functions;

namespace InstaladorBeldafen
{
    internal sealed class UninstallForm : Form
    {
        // Cores — mesma paleta do instalador
        private static readonly Color Dark    = Color.FromArgb(0, 33, 33);
        private static readonly Color Card    = Color.FromArgb(12, 52, 52);
        private static readonly Color Accent  = Color.FromArgb(133, 222, 25);
        private static readonly Color Fg      = Color.FromArgb(245, 250, 245);
        private static readonly Color Muted   = Color.FromArgb(180, 205, 205);
        private static readonly Color Red     = Color.FromArgb(255, 92, 92);

        /// <summary>
        /// Read once in the constructor; every availability decision and the service loop use this
        /// snapshot, so changes on disk after the window opens are not seen.
        /// </summary>
        private HelpFunctions.InstallRecord _record;
        /// <summary>
        /// _busy is true while the task runs and blocks closing; _done is set once the run finishes
        /// and stops UpdateButtons from touching the Uninstall button again.
        /// </summary>
        private bool _busy, _done;

        private CheckBox _chkPrinter;
        private CheckBox _chkShortcuts;
        private CheckBox _chkServices;
        private CheckBox _chkDriver;
        private CheckBox _chkSelf;
        private RichTextBox _log;
        private Button _btnUninstall, _btnCancel;
        private ProgressBar _pb;
        private Panel _pnlChecks;

        public UninstallForm()
        {
            _record = HelpFunctions.ReadInstallRecord();

            Text            = "Desinstalar — Assistente BELDAFEN";
            Size            = new Size(700, 560);
            MinimumSize     = new Size(700, 560);
            BackColor       = Dark;
            ForeColor       = Fg;
            Font            = new Font("Segoe UI", 9.5f);
            StartPosition   = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox     = false;

            try
            {
                int dark = 1;
                // Passes a 4-byte int set to 1 for attribute 20 of this window's handle; any
                // failure is swallowed so the form still opens with the default frame.
                HelpFunctions.DwmSetWindowAttribute(Handle, 20, ref dark, 4);
            }
            catch { }

            BuildUI();
            // Runs once after layout so the button matches the initial checks; printer and
            // self-removal start checked, so it begins enabled.
            UpdateButtons();
        }

        private void BuildUI()
        {
            // ── Cabeçalho ─────────────────────────────────────────────────────
            var header = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Card };
            header.Paint += (s, e) =>
            {
                using (var pen = new Pen(Accent, 1f))
                    e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
            };

            var lblTitle = new Label
            {
                Text      = "Desinstalar BELDAFEN",
                Location  = new Point(20, 12), Size = new Size(500, 26),
                Font      = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Fg, BackColor = Color.Transparent,
            };
            var lblSub = new Label
            {
                Text      = "Selecione os componentes a remover e clique em Desinstalar.",
                Location  = new Point(22, 40), Size = new Size(640, 20),
                Font      = new Font("Segoe UI", 9f),
                ForeColor = Muted, BackColor = Color.Transparent,
            };
            header.Controls.Add(lblTitle);
            header.Controls.Add(lblSub);

            // ── Checkboxes ────────────────────────────────────────────────────
            _pnlChecks = new Panel
            {
                Location = new Point(0, 70), Size = new Size(700, 220),
                BackColor = Dark,
            };

            // y is a running vertical cursor that each AddCheck advances by 46: starting at 16,
            // the four component rows end at 200, the separator sits at 204, the self-removal row
            // at 214, and y finishes at 260, giving a panel height of 272.
            int y = 16;

            // _pnlChecks must already exist here, because AddCheck adds its controls to it.
            _chkPrinter = AddCheck(
                "Impressora  \"Beldafen Recibos\"",
                "Impressora térmica criada pelo instalador.",
                ref y, true);

            bool hasShortcuts = _record.ShortcutsInstalled;
            _chkShortcuts = AddCheck(
                "Atalhos web (Ambiente de Trabalho e Menu Iniciar)",
                "Atalhos para terminal.example, portal.example, SCUTS e Suporte.",
                ref y, hasShortcuts);
            // Components missing from the record start unchecked and disabled, and
            // OnUninstallClick also requires Enabled, so such a box never triggers a removal.
            _chkShortcuts.Enabled = hasShortcuts;

            bool hasServices = _record.Services.Count > 0;
            // Names are shortened for display, so BeldafenBusWay becomes Busway; with no services
            // the label reads nenhum.
            string svcList = hasServices
                ? string.Join(", ", _record.Services.Select(s =>
                    s.ServiceName.Replace("Beldafen", "").Replace("BusWay", "Busway")))
                : "nenhum";
            _chkServices = AddCheck(
                "Serviços de Transportes  (" + svcList + ")",
                "Para e elimina os serviços Windows instalados e os seus ficheiros.",
                ref y, hasServices);
            _chkServices.Enabled = hasServices;

            bool hasDriver = _record.LogoDriverInstalled;
            _chkDriver = AddCheck(
                "Driver do Leitor de Passes",
                "Driver de hardware instalado no Passo 6.",
                ref y, hasDriver);
            _chkDriver.Enabled = hasDriver;

            // Separador visual
            y += 4;
            var pnlSep = new Panel { Location = new Point(20, y), Size = new Size(660, 1), BackColor = Card };
            _pnlChecks.Controls.Add(pnlSep);
            y += 10;

            _chkSelf = AddCheck(
                "Remover registo do Painel de Controlo e o desinstalador",
                "Elimina a entrada de 'Adicionar ou remover programas' e o ficheiro InstaladorBeldafen.exe em Program Files.",
                ref y, true);

            // The panel must shrink to its content before the log is placed, since every control
            // below is positioned from _pnlChecks.Bottom, here 70 + 272 = 342.
            _pnlChecks.Height = y + 12;

            // ── Log ───────────────────────────────────────────────────────────
            _log = new RichTextBox
            {
                Location = new Point(16, _pnlChecks.Bottom + 4), Size = new Size(668, 140),
                BackColor = Card, ForeColor = Muted,
                Font = new Font("Consolas", 8.5f),
                ReadOnly = true, BorderStyle = BorderStyle.None,
                ScrollBars = RichTextBoxScrollBars.Vertical,
            };

            // ── Progress ──────────────────────────────────────────────────────
            _pb = new ProgressBar
            {
                Location              = new Point(16, _log.Bottom + 8), Size = new Size(668, 5),
                Style                 = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 25, Visible = false,
            };

            // ── Botões ────────────────────────────────────────────────────────
            _btnCancel = new Button
            {
                Text      = "Cancelar",
                Location  = new Point(16, _pb.Bottom + 12), Size = new Size(110, 34),
                FlatStyle = FlatStyle.Flat, BackColor = Card, ForeColor = Fg, Font = new Font("Segoe UI", 9.5f),
                Cursor    = Cursors.Hand,
            };
            _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(26, 74, 74);
            _btnCancel.Click += (s, e) => Close();

            _btnUninstall = new Button
            {
                Text      = "Desinstalar",
                Location  = new Point(574, _pb.Bottom + 12), Size = new Size(110, 34),
                FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Dark,
                Font      = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor    = Cursors.Hand,
            };
            _btnUninstall.FlatAppearance.BorderSize = 0;
            _btnUninstall.Click += OnUninstallClick;

            // The client height follows from the stacked controls, so adding a row to the panel
            // grows the window instead of clipping the buttons.
            ClientSize = new Size(700, _btnUninstall.Bottom + 20);

            Controls.Add(header);
            Controls.Add(_pnlChecks);
            Controls.Add(_log);
            Controls.Add(_pb);
            Controls.Add(_btnCancel);
            Controls.Add(_btnUninstall);

            // Atualizar estado do botão Desinstalar consoante checkboxes
            foreach (var chk in new[] { _chkPrinter, _chkShortcuts, _chkServices, _chkDriver, _chkSelf })
                if (chk != null) chk.CheckedChanged += (s, e) => UpdateButtons();
        }

        /// <summary>
        /// Each row is a 22-pixel checkbox at x 20 with a 17-pixel description indented to x 40
        /// just below it; the remaining 7 pixels of the 46-pixel step are the gap to the next row.
        /// </summary>
        private CheckBox AddCheck(string text, string desc, ref int y, bool @checked)
        {
            var chk = new CheckBox
            {
                Text      = text,
                Location  = new Point(20, y),
                Size      = new Size(660, 22),
                Checked   = @checked,
                ForeColor = Fg,
                BackColor = Color.Transparent,
                Font      = new Font("Segoe UI", 9.5f),
            };
            var lbl = new Label
            {
                Text      = desc,
                Location  = new Point(40, y + 22),
                Size      = new Size(640, 17),
                ForeColor = Muted,
                BackColor = Color.Transparent,
                Font      = new Font("Segoe UI", 8.5f),
            };
            _pnlChecks.Controls.Add(chk);
            _pnlChecks.Controls.Add(lbl);
            y += 46;
            return chk;
        }

        private void UpdateButtons()
        {
            // Returns early while busy or done so the button keeps the state that SetBusy or
            // OnUninstallComplete gave it.
            if (_busy || _done) return;
            bool anyChecked =
                (_chkPrinter?.Checked ?? false) ||
                (_chkShortcuts?.Checked ?? false) ||
                (_chkServices?.Checked ?? false) ||
                (_chkDriver?.Checked ?? false) ||
                (_chkSelf?.Checked ?? false);
            _btnUninstall.Enabled = anyChecked;
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            _pb.Visible            = busy;
            _btnUninstall.Enabled  = !busy;
            _btnCancel.Enabled     = !busy;
            // Re-enabling goes through IsComponentEnabled, so boxes for components absent from the
            // record stay disabled after a run.
            foreach (Control c in _pnlChecks.Controls)
                if (c is CheckBox chk) chk.Enabled = !busy && IsComponentEnabled(chk);
        }

        /// <summary>
        /// Mirrors the Enabled rules set in BuildUI; the two must change together.
        /// </summary>
        private bool IsComponentEnabled(CheckBox chk)
        {
            if (chk == _chkShortcuts) return _record.ShortcutsInstalled;
            if (chk == _chkServices)  return _record.Services.Count > 0;
            if (chk == _chkDriver)    return _record.LogoDriverInstalled;
            return true; // printer e self-remove são sempre activos
        }

        private void Log(string msg, Color? color = null)
        {
            // Log is called from the worker task, so it reposts itself to the UI thread with
            // BeginInvoke; the worker does not wait, and messages keep their order because they
            // are queued in sequence.
            if (InvokeRequired) { BeginInvoke(new Action(() => Log(msg, color))); return; }
            // Collapsing the selection at the end of the text makes SelectionColor apply to the
            // text appended next.
            _log.SelectionStart  = _log.TextLength;
            _log.SelectionLength = 0;
            _log.SelectionColor  = color ?? Muted;
            _log.AppendText(msg + "\n");
            _log.ScrollToCaret();
        }

        private void OnUninstallClick(object sender, EventArgs e)
        {
            // The choices are read here on the UI thread because the background task must not
            // touch the controls.
            bool removePrinter   = _chkPrinter.Checked;
            // For record-dependent components a disabled box counts as unchecked, whatever its
            // Checked value.
            bool removeShortcuts = _chkShortcuts.Checked && _chkShortcuts.Enabled;
            bool removeServices  = _chkServices.Checked  && _chkServices.Enabled;
            bool removeDriver    = _chkDriver.Checked    && _chkDriver.Enabled;
            bool removeSelf      = _chkSelf.Checked;

            // The No button is the default, so pressing Enter cancels.
            var confirm = MessageBox.Show(
                "Confirma a remoção dos componentes selecionados?",
                "Confirmar Desinstalação",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;

            // SetBusy runs before the task starts so the window cannot be closed and the options
            // cannot change mid-run.
            SetBusy(true);

            Task.Run(() =>
            {
                // ── Impressora ────────────────────────────────────────────────
                if (removePrinter)
                {
                    Log("── Impressora ──────────────────────", Accent);
                    HelpFunctions.RemoveBeldafenPrinter(msg => Log(msg));
                }

                // ── Atalhos web ───────────────────────────────────────────────
                if (removeShortcuts)
                {
                    Log("── Atalhos Web ─────────────────────", Accent);
                    HelpFunctions.RemoveWebShortcutsForUninstall(msg => Log(msg));
                }

                // ── Serviços de transportes ───────────────────────────────────
                if (removeServices)
                {
                    Log("── Serviços de Transportes ─────────", Accent);
                    foreach (var svc in _record.Services)
                    {
                        Log("  A remover " + svc.ServiceName + "...");
                        // Each service is removed using the name and folder stored in the record,
                        // with its progress messages forwarded to the log.
                        HelpFunctions.UninstallTransportService(svc.ServiceName, svc.DirName, msg => Log(msg));
                    }
                    // Remove diretoria transportes se ficou vazia
                    try
                    {
                        // The shared transport folder is deleted only when nothing is left in it,
                        // and any exception is swallowed so the remaining steps still run.
                        if (Directory.Exists(HelpFunctions.BeldafenTransportDir) &&
                            !Directory.EnumerateFileSystemEntries(HelpFunctions.BeldafenTransportDir).Any())
                            Directory.Delete(HelpFunctions.BeldafenTransportDir);
                    }
                    catch { }
                }

                // ── Driver do Leitor de Passes ────────────────────────────────
                if (removeDriver)
                {
                    Log("── Driver Leitor de Passes ─────────", Accent);
                    Log("  A remover driver...");
                    Log("  ℹ  Para remover completamente o driver do Leitor de Passes,", Muted);
                    Log("     utilize o Gestor de Dispositivos do Windows.", Muted);
                }

                // ── Registo do instalador ─────────────────────────────────────
                if (removeSelf)
                {
                    Log("── Registo do Sistema ──────────────", Accent);
                    Log("  A remover entrada do Painel de Controlo...");
                    HelpFunctions.UnregisterFromControlPanel();
                    Log("✓ Entrada removida.", Accent);
                }

                Log("");
                Log("✓ Desinstalação concluída.", Accent);

                // Posted after the last Log calls, so completion runs on the UI thread after the
                // queued messages have been written.
                BeginInvoke(new Action(() => OnUninstallComplete(removeSelf)));
            });
        }

        private void OnUninstallComplete(bool selfRemove)
        {
            // _done is set first so that later checkbox events cannot bring the Uninstall button
            // back.
            _done = true;
            SetBusy(false);
            _pb.Visible = false;
            // SetBusy(false) re-enabled both buttons; these lines then turn Cancel into a Close
            // button and hide Uninstall so the run cannot be repeated.
            _btnCancel.Text    = "Fechar";
            _btnCancel.Enabled = true;
            _btnUninstall.Visible = false;

            // Deletion is only scheduled, after every other step, and only when the self-removal
            // box was checked.
            if (selfRemove)
            {
                // Agenda remoção do próprio EXE após o form fechar
                HelpFunctions.ScheduleExeDeletion(HelpFunctions.InstallerExeInstallPath);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancelling while busy also covers the title-bar close button and Alt+F4, so the
            // worker's BeginInvoke calls always have a live window to post to.
            if (_busy) e.Cancel = true;
            base.OnFormClosing(e);
        }
    }
}
