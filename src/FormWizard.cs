/*
 * Runs a seven-step installer wizard in one fixed-size window. A header shows the step number,
 * title and subtitle, a footer holds Cancel, Back and Next, and ShowStep rebuilds the middle panel
 * from scratch for each step. Choices made on one step are kept in form fields (printer, paper
 * size, cleanup answer, transport services), and later steps or later visits read them back. Slow
 * work goes through RunBusy on a background task, which sets _busy to lock navigation and hands
 * the outcome back to the UI thread. Step 7 performs the installation and then turns Next into
 * Close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;
using InstaladorBeldafen.Controls;
using InstaladorBeldafen.Functions;
using Microsoft.Win32;

namespace InstaladorBeldafen
{
    internal sealed class FormWizard : Form
    {
        // Cores — mesma paleta do desinstalador (também usada pelos controlos do assistente)
        internal static readonly Color Dark    = Color.FromArgb(0, 33, 33);
        /// <summary>
        /// Card, Accent, Fg and Muted are internal, like Dark above, because ServiceCard paints
        /// with them; Red and Warn are used only for this form's error and warning text.
        /// </summary>
        internal static readonly Color Card    = Color.FromArgb(12, 52, 52);
        internal static readonly Color Accent  = Color.FromArgb(133, 222, 25);
        internal static readonly Color Fg      = Color.FromArgb(245, 250, 245);
        internal static readonly Color Muted   = Color.FromArgb(180, 205, 205);
        private static readonly Color Red      = Color.FromArgb(255, 92, 92);
        private static readonly Color Warn     = Color.FromArgb(255, 196, 64);

        /// <summary>
        /// Number of the last step; UpdateButtons and OnNextClick treat this step as the install
        /// step.
        /// </summary>
        private const int StepCount = 7;

        private readonly UiStrings _s;
        /// <summary>
        /// Current step, from 1 to 7; only ShowStep assigns it.
        /// </summary>
        private int _step = 1;
        /// <summary>
        /// _busy is true while a RunBusy task runs. _exitConfirmed records that the user already
        /// agreed to quit during a task, so OnFormClosing does not ask a second time.
        /// </summary>
        private bool _busy, _exitConfirmed;

        private Label _lblStepNum, _lblTitle, _lblSubtitle;
        private Panel _content;
        private Button _btnCancel, _btnBack, _btnNext;

        // Estado dos passos
        private string _printer, _paper;
        /// <summary>
        /// Size of the chosen paper in millimetres, converted from PaperSize's hundredths of an
        /// inch.
        /// </summary>
        private float _paperW, _paperH;
        /// <summary>
        /// _manualMode is set when step 4 was reached through the skip link on step 2;
        /// _printerCreated gates Next on step 3.
        /// </summary>
        private bool _manualMode, _printerCreated;
        private string _manualPrinter;
        /// <summary>
        /// Null until step 5 is first shown; it is then seeded from HasLegacyArtifacts and
        /// afterwards holds the user's answer.
        /// </summary>
        private bool? _cleanup;
        /// <summary>
        /// Null until the manifest loads on step 6; it stays cached so later visits do not download
        /// it again.
        /// </summary>
        private List<TransportServiceInfo> _services;
        /// <summary>
        /// Services the user switched on; SelectedServices filters _services through this set.
        /// </summary>
        private readonly HashSet<TransportServiceInfo> _selected = new HashSet<TransportServiceInfo>();
        /// <summary>
        /// Set when the step 7 install task finishes, whether or not it reported an error.
        /// </summary>
        private bool _installDone;

        public FormWizard()
        {
            // Any UI culture whose two-letter code is "pt", such as pt-BR or pt-PT, gets the PtPt
            // strings; every other language gets English.
            _s = UiStrings.For(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt" ? Lang.PtPt : Lang.En);

            Text            = _s.WindowTitle;
            BackColor       = Dark;
            ForeColor       = Fg;
            Font            = new Font("Segoe UI", 9.5f);
            StartPosition   = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox     = false;
            ClientSize      = new Size(780, 580);

            try
            {
                // Passes a 4-byte int of 1 to the window attribute call; any exception is
                // swallowed, so construction carries on.
                int dark = 1;
                HelpFunctions.DwmSetWindowAttribute(Handle, 20, ref dark, 4);
            }
            catch { }

            // BuildUI must run before ShowStep, which writes to the header labels and the content
            // panel that BuildUI creates.
            BuildUI();
            ShowStep(1);
        }

        private void BuildUI()
        {
            // ── Cabeçalho ─────────────────────────────────────────────────────
            var header = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Card };
            // Draws a 1-pixel accent line along the bottom edge of the header.
            header.Paint += (s, e) =>
            {
                using (var pen = new Pen(Accent, 1f))
                    e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
            };
            _lblStepNum = new Label
            {
                Location = new Point(20, 8), Size = new Size(300, 18),
                Font = new Font("Segoe UI", 8.5f), ForeColor = Accent, BackColor = Color.Transparent,
            };
            _lblTitle = new Label
            {
                Location = new Point(20, 26), Size = new Size(740, 26),
                Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Fg, BackColor = Color.Transparent,
            };
            _lblSubtitle = new Label
            {
                Location = new Point(22, 54), Size = new Size(740, 20),
                Font = new Font("Segoe UI", 9f), ForeColor = Muted, BackColor = Color.Transparent,
            };
            header.Controls.AddRange(new Control[] { _lblStepNum, _lblTitle, _lblSubtitle });

            // ── Rodapé ────────────────────────────────────────────────────────
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Dark };
            // x positions 16, 524 and 654 put Cancel at the left and Back and Next at the right of
            // the 780-wide footer, each 110 wide.
            _btnCancel = NewButton(_s.BtnCancel, 16, false);
            _btnBack   = NewButton(_s.BtnBack, 524, false);
            _btnNext   = NewButton(_s.BtnNext, 654, true);
            _btnCancel.Click += OnCancelClick;
            _btnBack.Click   += OnBackClick;
            _btnNext.Click   += OnNextClick;
            footer.Controls.AddRange(new Control[] { _btnCancel, _btnBack, _btnNext });

            _content = new Panel { Dock = DockStyle.Fill, BackColor = Dark };

            // _content is added before the docked footer and header, so those two take their space
            // first and the Fill panel gets what remains.
            Controls.Add(_content);
            Controls.Add(footer);
            Controls.Add(header);
        }

        private static Button NewButton(string text, int x, bool primary)
        {
            // y = 12 centres the 34-high button in the 58-high footer.
            var b = new Button
            {
                Text      = text,
                Location  = new Point(x, 12), Size = new Size(110, 34),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : Card,
                ForeColor = primary ? Dark : Fg,
                Font      = new Font("Segoe UI", 9.5f, primary ? FontStyle.Bold : FontStyle.Regular),
                Cursor    = Cursors.Hand,
            };
            if (primary) b.FlatAppearance.BorderSize = 0;
            else b.FlatAppearance.BorderColor = Color.FromArgb(26, 74, 74);
            return b;
        }

        // ─── Navegação ────────────────────────────────────────────────────────────

        private void ShowStep(int step)
        {
            _step = step;
            // The step label is formatted from the step number, and titles and subtitles are
            // indexed directly by step.
            _lblStepNum.Text  = string.Format(_s.StepNumTemplate, step);
            _lblTitle.Text    = _s.StepTitles[step];
            _lblSubtitle.Text = _s.StepSubtitles[step];

            // The children are copied to an array first because disposing a child removes it from
            // the collection being enumerated; Clear then empties anything left.
            foreach (Control c in _content.Controls.Cast<Control>().ToArray()) c.Dispose();
            _content.Controls.Clear();

            switch (step)
            {
                case 1: BuildStep1(); break;
                case 2: BuildStep2(); break;
                case 3: BuildStep3(); break;
                case 4: BuildStep4(); break;
                case 5: BuildStep5(); break;
                case 6: BuildStep6(); break;
                case 7: BuildStep7(); break;
            }
            // Button state depends on the new _step, so it is refreshed only after the step is
            // built.
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // Once the install has finished, only Next, now Close, stays visible.
            _btnBack.Visible   = !_installDone;
            _btnCancel.Visible = !_installDone;
            _btnBack.Enabled   = !_busy && _step > 1;
            // Cancel is disabled only while step 7's install runs; during busy work on earlier
            // steps it stays usable and asks for confirmation.
            _btnCancel.Enabled = !(_busy && _step == StepCount);
            // On step 3, Next stays disabled until the printer creation succeeds.
            _btnNext.Enabled   = !_busy && (_step != 3 || _printerCreated);
            // The label reads Next on steps 1–6; on step 7 it reads Install, then Installing while
            // busy, then Close once done.
            _btnNext.Text      = _step < StepCount ? _s.BtnNext
                               : _installDone ? _s.BtnClose
                               : _busy ? _s.BtnInstalling : _s.BtnInstall;
        }

        private void OnBackClick(object sender, EventArgs e)
        {
            // Manual mode skipped step 3 on the way in, so Back from step 4 returns straight to
            // step 2.
            if (_step == 4 && _manualMode) { ShowStep(2); return; }
            if (_step > 1) ShowStep(_step - 1);
        }

        private void OnNextClick(object sender, EventArgs e)
        {
            switch (_step)
            {
                // Leaving step 2 through Next always ends manual mode, even if the skip link was
                // used earlier.
                case 2:
                    if (!ConfirmPaper()) return;
                    _manualMode = false;
                    ShowStep(3);
                    break;
                case StepCount:
                    if (_installDone) Close();
                    else StartInstall();
                    break;
                default:
                    ShowStep(_step + 1);
                    break;
            }
        }

        private void OnCancelClick(object sender, EventArgs e)
        {
            // Cancelling during a task needs an explicit Yes, with No as the default; once agreed,
            // _exitConfirmed stops OnFormClosing from asking again.
            if (_busy)
            {
                if (MessageBox.Show(_s.Dialog_CancelBody, _s.Dialog_CancelTitle,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                _exitConfirmed = true;
            }
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Also covers any other way of closing during a task; when not busy, or already
            // confirmed, the form closes without a prompt.
            if (_busy && !_exitConfirmed &&
                MessageBox.Show(_s.Dialog_ExitBody, _s.Dialog_ExitTitle,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                e.Cancel = true;
            base.OnFormClosing(e);
        }

        // Corre uma operação fora da thread da UI; done recebe a exceção (ou null) na thread da UI.
        private void RunBusy(Action work, Action<Exception> done)
        {
            // Locks navigation before the task starts.
            _busy = true;
            UpdateButtons();
            Task.Run(() =>
            {
                Exception error = null;
                // Exceptions from work are captured rather than rethrown, so done runs on success
                // and on failure alike.
                try { work(); } catch (Exception ex) { error = ex; }
                try
                {
                    // done runs on the UI thread with _busy already false, and UpdateButtons runs
                    // after it, so state that done changes, such as _printerCreated or
                    // _installDone, shows in the buttons.
                    BeginInvoke(new Action(() =>
                    {
                        _busy = false;
                        done(error);
                        UpdateButtons();
                    }));
                }
                catch (InvalidOperationException) { /* janela já fechada */ }
            });
        }

        // ─── Auxiliares de layout ─────────────────────────────────────────────────

        private Label AddText(string text, ref int y, int height, Color? color = null, bool bold = false, int x = 24)
        {
            // Width 756 - x makes every label end at x = 756 whatever its indent; y then moves
            // down by height, so a height of 0 leaves y where it was.
            var lbl = new Label
            {
                Text      = text,
                Location  = new Point(x, y), Size = new Size(756 - x, height),
                ForeColor = color ?? Fg, BackColor = Color.Transparent,
                Font      = new Font("Segoe UI", bold ? 10f : 9.5f, bold ? FontStyle.Bold : FontStyle.Regular),
            };
            _content.Controls.Add(lbl);
            y += height;
            return lbl;
        }

        private RichTextBox AddLog(int y, int height)
        {
            var box = new RichTextBox
            {
                Location = new Point(24, y), Size = new Size(732, height),
                BackColor = Card, ForeColor = Muted,
                Font = new Font("Consolas", 8.5f),
                ReadOnly = true, BorderStyle = BorderStyle.None,
                ScrollBars = RichTextBoxScrollBars.Vertical,
            };
            _content.Controls.Add(box);
            return box;
        }

        private void Log(RichTextBox box, string msg, Color? color = null)
        {
            // Messages for a log box that was torn down with its step are dropped.
            if (box.IsDisposed) return;
            // Calls from worker threads are re-posted to the box's UI thread.
            if (box.InvokeRequired) { box.BeginInvoke(new Action(() => Log(box, msg, color))); return; }
            // Moving the caret to the end before setting SelectionColor makes the appended text
            // take the chosen colour.
            box.SelectionStart  = box.TextLength;
            box.SelectionLength = 0;
            box.SelectionColor  = color ?? Muted;
            box.AppendText(msg + "\n");
            box.ScrollToCaret();
        }

        private ComboBox AddCombo(int y, int width)
        {
            var cbo = new ComboBox
            {
                Location = new Point(24, y), Width = width,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Card, ForeColor = Fg, FlatStyle = FlatStyle.Flat,
            };
            _content.Controls.Add(cbo);
            return cbo;
        }

        // ─── Passo 1: Bem-vindo ───────────────────────────────────────────────────

        private void BuildStep1()
        {
            int y = 18;
            AddText(_s.Step1_Welcome, ref y, 64);
            y += 8;
            AddText(_s.Step1_SysCheckTitle, ref y, 26, Accent, true);

            // Environment.OSVersion não indica o build real sem manifesto; o registo indica.
            int build = Environment.OSVersion.Version.Build;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                // Replaces the fallback only when the registry value exists and parses as an int;
                // any exception keeps the Environment value.
                if (int.TryParse(key?.GetValue("CurrentBuildNumber")?.ToString(), out int b)) build = b;
            }
            catch { }
            // Example: build 19045 passes and is reported as 10, 22631 is reported as 11, and any
            // build below 17763 gets the warning template in Warn colour.
            bool osOk = build >= 17763;
            AddText(osOk ? string.Format(_s.Step1_OsOkTemplate, build >= 22000 ? "11" : "10", build)
                         : string.Format(_s.Step1_OsOldTemplate, build), ref y, 24, osOk ? Fg : Warn, x: 36);

            bool net = false;
            // Any exception from the network check counts as no network.
            try { net = NetworkInterface.GetIsNetworkAvailable(); } catch { }
            AddText(net ? _s.Step1_NetOk : _s.Step1_NetMissing, ref y, 24, net ? Fg : Warn, x: 36);

            // legacy is checked first: a legacy browser gets a warning and three download links,
            // an empty name gets a missing-browser warning, and any other name is shown as found.
            var (browser, legacy) = HelpFunctions.DetectDefaultBrowser();
            if (legacy)
            {
                AddText(string.Format(_s.Step1_BrowserUnsupportedTemplate, browser), ref y, 24, Warn, x: 36);
                AddDownloadLink(_s.Step1_DownloadEdge,    "https://www.microsoft.com/edge", ref y);
                AddDownloadLink(_s.Step1_DownloadChrome,  "https://www.google.com/chrome/", ref y);
                AddDownloadLink(_s.Step1_DownloadFirefox, "https://www.mozilla.org/firefox/new/", ref y);
            }
            else if (string.IsNullOrEmpty(browser))
                AddText(_s.Step1_BrowserMissing, ref y, 24, Warn, x: 36);
            else
                AddText(string.Format(_s.Step1_BrowserOkTemplate, browser), ref y, 24, x: 36);

            y += 16;
            AddText(_s.Step1_Info, ref y, 48, Muted);
        }

        private void AddDownloadLink(string text, string url, ref int y)
        {
            var link = new LinkLabel
            {
                Text = text, Location = new Point(56, y), Size = new Size(400, 22),
                LinkColor = Accent, ActiveLinkColor = Fg, BackColor = Color.Transparent,
            };
            link.LinkClicked += (s, e) =>
            {
                // Failures to launch the link are ignored.
                try { System.Diagnostics.Process.Start(url); } catch { }
            };
            _content.Controls.Add(link);
            y += 22;
        }

        // ─── Passo 2: Selecionar impressora ───────────────────────────────────────

        private void BuildStep2()
        {
            int y = 16;
            AddText(_s.Step2_Intro, ref y, 48);
            y += 6;
            AddText(_s.Step2_PrinterTitle, ref y, 24, Accent, true);
            var cboPrinter = AddCombo(y, 440);
            var btnRefresh = new Button
            {
                Text = _s.Step2_BtnRefresh, Location = new Point(476, y - 2), Size = new Size(120, 28),
                FlatStyle = FlatStyle.Flat, BackColor = Card, ForeColor = Fg, Cursor = Cursors.Hand,
            };
            _content.Controls.Add(btnRefresh);
            y += 32;
            AddText(_s.Step2_Hint, ref y, 36, Muted);
            y += 6;
            AddText(_s.Step2_PaperTitle, ref y, 24, Accent, true);
            var cboPaper = AddCombo(y, 440);
            cboPaper.DisplayMember = "PaperName";
            y += 32;
            // Empty placeholders that ShowPaper fills in; each still reserves 22 px.
            var lblDims   = AddText("", ref y, 22);
            var lblWidth  = AddText("", ref y, 22, Warn);
            var lblLength = AddText("", ref y, 22);

            y += 10;
            var skip = new LinkLabel
            {
                Text = _s.SkipToStep4, Location = new Point(24, y), Size = new Size(400, 22),
                LinkColor = Muted, ActiveLinkColor = Fg, BackColor = Color.Transparent,
            };
            // Jumps to step 4 in manual mode, bypassing the printer creation on step 3.
            skip.LinkClicked += (s, e) => { _manualMode = true; ShowStep(4); };
            _content.Controls.Add(skip);

            void ShowPaper()
            {
                // Clears the width and length warnings first, so only problems with the current
                // paper show.
                lblWidth.Text = lblLength.Text = "";
                if (_printer == null) { lblDims.Text = _s.Step2_SelectPrinterFirst; return; }
                if (_paper == null) { lblDims.Text = ""; return; }
                lblDims.Text = string.Format(_s.Step2_DimensionsTemplate, _paperW.ToString("0.#"), _paperH.ToString("0.#"));
                if (!HelpFunctions.IsValidPaperWidth(_paperW)) lblWidth.Text = _s.Step2_WidthUnsupported;
                switch (HelpFunctions.GradePaperHeight(_paperH))
                {
                    case HelpFunctions.PaperLengthGrade.Ideal:       lblLength.Text = _s.Step2_LengthIdeal;       lblLength.ForeColor = Accent; break;
                    case HelpFunctions.PaperLengthGrade.Discouraged: lblLength.Text = _s.Step2_LengthDiscouraged; lblLength.ForeColor = Warn;   break;
                    case HelpFunctions.PaperLengthGrade.Unsupported: lblLength.Text = _s.Step2_LengthUnsupported; lblLength.ForeColor = Warn;   break;
                }
            }

            cboPaper.SelectedIndexChanged += (s, e) =>
            {
                if (!(cboPaper.SelectedItem is PaperSize p)) return;
                _paper  = p.PaperName;
                // PaperSize uses hundredths of an inch, and multiplying by 0.254 gives
                // millimetres: 315 becomes 80.01 mm, shown as "80".
                _paperW = p.Width  * 0.254f;
                _paperH = p.Height * 0.254f;
                ShowPaper();
            };

            cboPrinter.SelectedIndexChanged += (s, e) =>
            {
                string printer = cboPrinter.SelectedItem as string;
                // Reselecting the same printer is ignored while its paper list is loaded; with an
                // empty list, as after LoadPrinters, it reloads, and keepPaper restores the
                // previous paper by name.
                if (printer == null || (printer == _printer && cboPaper.Items.Count > 0)) return;
                string keepPaper = printer == _printer ? _paper : null;
                _printer = printer;
                _paper = null;
                cboPaper.Items.Clear();
                cboPaper.Enabled = true;
                try
                {
                    // Only the first two values are used: without a kept paper, the first size
                    // within 0.5 mm of both becomes the preselected one.
                    var (dw, dh, _) = HelpFunctions.GetPrinterPaperInfo(printer);
                    PaperSize preselect = null;
                    foreach (PaperSize p in new PrinterSettings { PrinterName = printer }.PaperSizes)
                    {
                        cboPaper.Items.Add(p);
                        if (keepPaper != null ? p.PaperName == keepPaper
                                              : preselect == null && Math.Abs(p.Width * 0.254f - dw) < 0.5f && Math.Abs(p.Height * 0.254f - dh) < 0.5f)
                            preselect = p;
                    }
                    // Selecting raises cboPaper's SelectedIndexChanged, which stores the paper and
                    // its size and refreshes the labels.
                    if (preselect != null) cboPaper.SelectedItem = preselect;
                }
                catch { }
                // Errors while reading paper sizes are swallowed; preselect is applied only after
                // the loop, so a failure leaves _paper null and ShowPaper reports that state.
                ShowPaper();
            };

            // Recarrega a lista mantendo a impressora e o papel escolhidos, se ainda existirem.
            void LoadPrinters()
            {
                cboPrinter.Items.Clear();
                cboPaper.Items.Clear();
                foreach (string p in HelpFunctions.GetInstalledPrinters()) cboPrinter.Items.Add(p);
                // Reselecting the remembered printer fires the printer handler, which reloads the
                // sizes because cboPaper was just cleared and keeps the paper by name; otherwise
                // the choice is reset and the paper list disabled.
                if (_printer != null && cboPrinter.Items.Contains(_printer)) cboPrinter.SelectedItem = _printer;
                else { _printer = _paper = null; cboPaper.Enabled = false; ShowPaper(); }
            }
            btnRefresh.Click += (s, e) => LoadPrinters();
            LoadPrinters();
        }

        // Valida a seleção do Passo 2 antes de avançar; pergunta se o papel não for suportado.
        private bool ConfirmPaper()
        {
            if (_printer == null)
            {
                MessageBox.Show(_s.Step2_SelectPrinterFirst, _s.WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // Only an invalid width or an Unsupported height needs a prompt; a Discouraged height
            // passes without asking.
            bool widthBad  = !HelpFunctions.IsValidPaperWidth(_paperW);
            bool heightBad = HelpFunctions.GradePaperHeight(_paperH) == HelpFunctions.PaperLengthGrade.Unsupported;
            if (!widthBad && !heightBad) return true;

            string msg = _s.Step2_PaperIncompatibleIntro;
            if (widthBad)  msg += string.Format(_s.Step2_PaperWidthLineTemplate,  _paperW.ToString("0.#")) + "\n";
            if (heightBad) msg += string.Format(_s.Step2_PaperHeightLineTemplate, _paperH.ToString("0.#")) + "\n";
            msg += _s.Step2_PaperContinueQuestion;
            // No is the default button, so only an explicit Yes moves on with the incompatible
            // paper.
            return MessageBox.Show(msg, _s.Step2_PaperIncompatibleTitle, MessageBoxButtons.YesNo,
                                   MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        // ─── Passo 3: Criar 'Beldafen Recibos' ────────────────────────────────────

        private void BuildStep3()
        {
            int y = 18;
            AddText(_s.Step3_Info, ref y, 40);
            var log = AddLog(y + 6, 360);

            // Reset on every entry, so Next stays disabled until this run succeeds.
            _printerCreated = false;
            // Fields are copied into locals so the background task works with the values as they
            // were when the step opened.
            string printer = _printer, paper = _paper;
            double w = _paperW, h = _paperH;
            string result = null;
            RunBusy(
                () => result = HelpFunctions.CreateOrReuseBeldafenPrinter(printer, paper, w, h, m => Log(log, m)),
                error =>
                {
                    // A thrown exception or a non-null returned message both count as failure;
                    // only a null result with no error marks the printer as created.
                    if (error != null) Log(log, "✗ " + error.Message, Red);
                    else if (result != null) Log(log, "✗ " + result, Red);
                    else _printerCreated = true;
                });
        }

        // ─── Passo 4: Talão de teste ──────────────────────────────────────────────

        private void BuildStep4()
        {
            int y = 18;
            AddText(_manualMode ? _s.Step4_InfoManual : _s.Step4_Info, ref y, 48);
            y += 6;

            // Created only in manual mode and null otherwise, which the handlers below check for.
            ComboBox cboPrinter = null;
            if (_manualMode)
            {
                cboPrinter = AddCombo(y, 440);
                foreach (string p in HelpFunctions.GetInstalledPrinters()) cboPrinter.Items.Add(p);
                // Restores the earlier manual choice if that printer is still installed, otherwise
                // picks the first one.
                if (_manualPrinter != null && cboPrinter.Items.Contains(_manualPrinter)) cboPrinter.SelectedItem = _manualPrinter;
                else if (cboPrinter.Items.Count > 0) cboPrinter.SelectedIndex = 0;
                cboPrinter.SelectedIndexChanged += (s, e) => _manualPrinter = cboPrinter.SelectedItem as string;
                // Synced here because the selection above was made before the handler was
                // attached.
                _manualPrinter = cboPrinter.SelectedItem as string;
                y += 36;
            }

            var btnPrint = new Button
            {
                Text = _s.Step4_BtnPrint, Location = new Point(24, y), Size = new Size(240, 34),
                FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Dark,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand,
            };
            btnPrint.FlatAppearance.BorderSize = 0;
            _content.Controls.Add(btnPrint);
            var lblPrinting = new Label
            {
                Location = new Point(280, y + 8), Size = new Size(300, 20),
                ForeColor = Accent, BackColor = Color.Transparent,
            };
            _content.Controls.Add(lblPrinting);
            y += 44;
            var log = AddLog(y, 200);
            y += 212;
            AddText(_s.Step4_Skip, ref y, 24, Muted);

            btnPrint.Click += (s, e) =>
            {
                // The target is read at click time; in manual mode with no printer chosen the
                // click does nothing, while normal mode uses the PrintTestTicket overload that
                // takes no printer name.
                string target = _manualMode ? _manualPrinter : null;
                if (_manualMode && target == null) return;
                // The button and combo stay disabled during printing and are re-enabled in done,
                // whatever the outcome.
                btnPrint.Enabled = false;
                if (cboPrinter != null) cboPrinter.Enabled = false;
                lblPrinting.Text = _s.Step4_Printing;
                RunBusy(
                    () =>
                    {
                        if (target != null) HelpFunctions.PrintTestTicket(target, m => Log(log, m));
                        else HelpFunctions.PrintTestTicket(m => Log(log, m));
                    },
                    error =>
                    {
                        if (error != null) Log(log, "✗ " + error.Message, Red);
                        lblPrinting.Text = "";
                        btnPrint.Enabled = true;
                        if (cboPrinter != null) cboPrinter.Enabled = true;
                    });
            };
        }

        // ─── Passo 5: Limpeza e migração ──────────────────────────────────────────

        private void BuildStep5()
        {
            // Seeded only on the first visit, so later visits keep the user's answer.
            if (_cleanup == null) _cleanup = HelpFunctions.HasLegacyArtifacts();

            int y = 24;
            AddText(_s.Step5_Question, ref y, 30, Fg, true);
            y += 10;
            var rbYes = new RadioButton
            {
                Text = _s.Step5_Yes, Location = new Point(36, y), Size = new Size(700, 26),
                Checked = _cleanup == true, ForeColor = Fg, BackColor = Color.Transparent,
            };
            var rbNo = new RadioButton
            {
                Text = _s.Step5_No, Location = new Point(36, y + 32), Size = new Size(700, 26),
                Checked = _cleanup == false, ForeColor = Fg, BackColor = Color.Transparent,
            };
            // Only rbYes has a handler: the two radios share a container, so checking rbNo
            // unchecks rbYes, and this stores false.
            rbYes.CheckedChanged += (s, e) => _cleanup = rbYes.Checked;
            _content.Controls.Add(rbYes);
            _content.Controls.Add(rbNo);
            y += 80;
            AddText(_s.Step5_Hint, ref y, 40, Muted);
        }

        // ─── Passo 6: Serviços de transportes ─────────────────────────────────────

        private void BuildStep6()
        {
            int y = 16;
            AddText(_s.Step6_Info, ref y, 40);
            // Height 0 hides the status label and leaves y unchanged; Load and the error path
            // resize it.
            var lblStatus = AddText("", ref y, 0, Muted);
            var btnRetry = new Button
            {
                Text = _s.Step6_BtnRetry, Location = new Point(24, y + 4), Size = new Size(180, 32),
                FlatStyle = FlatStyle.Flat, BackColor = Card, ForeColor = Fg, Cursor = Cursors.Hand, Visible = false,
            };
            _content.Controls.Add(btnRetry);
            // The cards flow and scroll inside a panel that ends at y = 420 of the content area.
            var cards = new FlowLayoutPanel
            {
                Location = new Point(16, y), Size = new Size(748, 420 - y),
                AutoScroll = true, BackColor = Dark,
            };
            _content.Controls.Add(cards);

            void ShowCards()
            {
                // Collapses the status label once the cards are shown.
                lblStatus.Height = 0;
                foreach (var svc in _services)
                {
                    // Each card starts in the state kept in _selected, so coming back to this step
                    // keeps earlier choices.
                    var card = new ServiceCard(svc, _s, _selected.Contains(svc));
                    card.SelectedChanged += (s, e) =>
                    {
                        // _selected mirrors the card toggles; adding a service that is already in
                        // the HashSet has no effect.
                        if (card.Selected) _selected.Add(card.Service);
                        else _selected.Remove(card.Service);
                    };
                    cards.Controls.Add(card);
                }
            }

            void Load()
            {
                btnRetry.Visible = false;
                lblStatus.Height = 24;
                lblStatus.Text = _s.Step6_Loading;
                List<TransportServiceInfo> list = null;
                // The manifest download and parsing run off the UI thread; a failure shows the
                // error text and the retry button instead of cards.
                RunBusy(
                    () => list = HelpFunctions.GetTransportServices(TransportDownloader.DownloadManifest()),
                    error =>
                    {
                        // Stops here if the step was rebuilt before the task finished.
                        if (lblStatus.IsDisposed) return;
                        if (error != null)
                        {
                            lblStatus.Height = 110;
                            lblStatus.Text = string.Format(_s.Step6_LoadErrorTemplate, error.Message);
                            btnRetry.Top = lblStatus.Bottom + 6;
                            btnRetry.Visible = true;
                            return;
                        }
                        _services = list;
                        ShowCards();
                    });
            }

            btnRetry.Click += (s, e) => Load();
            // Downloads only when no service list is cached yet.
            if (_services == null) Load();
            else ShowCards();
        }

        // ─── Passo 7: Resumo, confirmação e instalação ────────────────────────────

        private Label _lblDesc7, _lblLogTitle7, _lblSummary7;
        private RichTextBox _log7;

        /// <summary>
        /// Keeps the manifest order of _services and returns an empty list when nothing was loaded.
        /// </summary>
        private List<TransportServiceInfo> SelectedServices()
            => (_services ?? new List<TransportServiceInfo>()).Where(_selected.Contains).ToList();

        /// <summary>
        /// A service with a non-empty Bundle installs as those parts; otherwise it is its own
        /// single part.
        /// </summary>
        private static TransportServiceInfo[] PartsOf(TransportServiceInfo svc)
            => svc.Bundle != null && svc.Bundle.Length != 0 ? svc.Bundle : new[] { svc };

        private void BuildStep7()
        {
            int y = 16;
            _lblDesc7 = AddText(_s.Step7_DescPreview, ref y, 40);
            _lblLogTitle7 = AddText(_s.Step7_LogTitlePreview, ref y, 24, Accent, true);
            _log7 = AddLog(y, 190);
            y += 196;
            // Filled in with the summary when the install completes.
            _lblSummary7 = AddText("", ref y, 160);

            var selected = SelectedServices();
            // Lists the planned actions in the order the install runs them: cleanup if chosen,
            // shortcuts, each selected service, the DotNet line if any part is directory-based,
            // and the driver when any service is selected.
            if (_cleanup == true) Log(_log7, _s.Step7_PreviewCleanup, Fg);
            Log(_log7, _s.Step7_PreviewShortcuts, Fg);
            foreach (var svc in selected) Log(_log7, string.Format(_s.Step7_PreviewServiceTemplate, svc.DisplayName), Fg);
            if (selected.Any(svc => PartsOf(svc).Any(p => p.IsDirectoryBased))) Log(_log7, _s.Step7_PreviewDotNet, Fg);
            if (selected.Count > 0) Log(_log7, _s.Step7_PreviewDriver, Fg);
        }

        private void StartInstall()
        {
            // Declining leaves step 7 as it was, with No as the default button.
            if (MessageBox.Show(_s.Step7_EmailBody, _s.Step7_EmailTitle, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            _lblDesc7.Text     = _s.Step7_DescExecuting;
            _lblLogTitle7.Text = _s.Step7_LogTitleExecuting;
            _log7.Clear();

            // Values the task needs are captured before it starts; the task writes installed and
            // driver, and done reads them after the task has finished.
            var log = _log7;
            void L(string m) => Log(log, m);
            bool cleanup = _cleanup == true, driver = false;
            var selected = SelectedServices();
            var installed = new List<string>();
            string transportDir = Path.Combine(Program.ResourcesDir, "transportes");
            string netframeDir  = Path.Combine(Program.ResourcesDir, "netframe");
            string exePath      = Application.ExecutablePath;

            RunBusy(() =>
            {
                // Cleanup and the shortcuts run before any service; an exception in them ends the
                // whole task and done logs it.
                if (cleanup) HelpFunctions.RemoveLegacyArtifacts(L);

                HelpFunctions.CreateWebShortcuts(L);
                HelpFunctions.RecordShortcutsInstalled();

                bool netframeChecked = false;
                foreach (var svc in selected)
                {
                    Log(log, "── " + svc.DisplayName + " ──", Accent);
                    // Each service has its own try, so a failure is logged and the loop moves to
                    // the next; a service counts as installed only if every one of its parts
                    // succeeded.
                    try
                    {
                        foreach (var part in PartsOf(svc))
                        {
                            TransportDownloader.DownloadAndExtract(part, transportDir, L);
                            // The .NET check runs at most once, at the first directory-based part,
                            // and before that part is installed.
                            if (part.IsDirectoryBased && !netframeChecked)
                            {
                                netframeChecked = true;
                                if (!HelpFunctions.IsDotNet8Installed()) DotNetDownloader.EnsureNetframe(netframeDir, L);
                            }
                            HelpFunctions.InstallTransportService(part, transportDir, netframeDir, L);
                            HelpFunctions.RecordServiceInstalled(part.ServiceName, part.DirectoryName);
                        }
                        installed.Add(svc.DisplayName);
                    }
                    catch (Exception ex) { Log(log, "✗ " + svc.DisplayName + ": " + ex.Message, Red); }
                }

                // The driver is installed whenever any service was selected, even if every service
                // failed.
                if (selected.Count > 0)
                {
                    HelpFunctions.InstallLogoDriver(Path.Combine(Program.ResourcesDir, "LeitorPasses"), L);
                    HelpFunctions.RecordLogoDriverInstalled();
                    driver = true;
                }

                HelpFunctions.RegisterInControlPanel(exePath, L);
            },
            error =>
            {
                if (error != null) Log(log, "✗ " + error.Message, Red);
                // Marked done even after an error; UpdateButtons, called after this, hides Back
                // and Cancel and turns Next into Close.
                _installDone = true;
                _lblTitle.Text     = _s.Step7_DoneTitle;
                _lblSubtitle.Text  = _s.Step7_DoneSubtitle;
                _lblDesc7.Text     = _s.Step7_DescDone;

                // The cleanup and shortcut lines depend only on the plan, while the service and
                // driver lines show what the task actually finished.
                var lines = new List<string> { _s.Step7_ResumeTitle };
                if (cleanup) lines.Add("  ✓ " + _s.Step7_SummaryCleanup);
                lines.Add("  ✓ " + _s.Step7_SummaryShortcuts);
                lines.AddRange(installed.Select(n => "  ✓ " + n));
                if (driver) lines.Add("  ✓ " + _s.Step7_SummaryDriver);
                _lblSummary7.Text = string.Join("\n", lines);
            });
        }
    }
}
