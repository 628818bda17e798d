/*
 * Builds a fixed-size card for one transport service with its embedded logo and display name. An
 * available service gets a toggle button, and any other service gets a muted status label instead.
 * The toggle's Checked state is the card's selection: Selected reads it, and each change recolours
 * the button and then raises SelectedChanged so the owner can update its own set. Colours come
 * from the wizard's shared static palette.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using InstaladorBeldafen.Functions;

namespace InstaladorBeldafen.Controls
{
    /// <summary>Cartão de um serviço de transportes no Passo 6: logotipo, nome e estado/seleção.</summary>
    internal sealed class ServiceCard : Panel
    {
        /// <summary>
        /// Null when the service is unavailable, because only the available branch creates it;
        /// Selected then reports false and SelectedChanged is never raised.
        /// </summary>
        private readonly CheckBox _toggle;

        public TransportServiceInfo Service { get; }
        public bool Selected => _toggle != null && _toggle.Checked;
        public event EventHandler SelectedChanged;

        public ServiceCard(TransportServiceInfo svc, UiStrings s, bool selected)
        {
            Service   = svc;
            Size      = new Size(170, 150);
            Margin    = new Padding(8);
            BackColor = FormWizard.Card;

            // Centred horizontally in the 170-wide card: (170 - 64) / 2 = 53.
            var pic = new PictureBox
            {
                Location  = new Point(53, 10), Size = new Size(64, 64),
                SizeMode  = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent,
                Image     = HelpFunctions.LoadEmbeddedImage(svc.LogoResource),
            };
            var lblName = new Label
            {
                Text      = svc.DisplayName,
                Location  = new Point(6, 78), Size = new Size(158, 32),
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = FormWizard.Fg, BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
            };
            Controls.Add(pic);
            Controls.Add(lblName);

            if (svc.Available)
            {
                // Centred like the logo: (170 - 100) / 2 = 35; its starting state comes from the
                // caller's selected flag.
                _toggle = new CheckBox
                {
                    Text       = s.Step6_CardInstall,
                    Appearance = Appearance.Button,
                    Location   = new Point(35, 114), Size = new Size(100, 28),
                    TextAlign  = ContentAlignment.MiddleCenter,
                    FlatStyle  = FlatStyle.Flat,
                    Checked    = selected,
                    Cursor     = Cursors.Hand,
                };
                // Used both for the initial setup and by the change handler, so the colours always
                // match Checked: accent fill with dark text when on, card fill with normal text
                // when off.
                void Paint()
                {
                    _toggle.BackColor = _toggle.Checked ? FormWizard.Accent : FormWizard.Card;
                    _toggle.ForeColor = _toggle.Checked ? FormWizard.Dark : FormWizard.Fg;
                }
                _toggle.CheckedChanged += (o, e) =>
                {
                    // Recolours before notifying, so handlers already see the button in its new
                    // state.
                    Paint();
                    SelectedChanged?.Invoke(this, EventArgs.Empty);
                };
                Paint();
                Controls.Add(_toggle);
            }
            else
            {
                // ComingSoon chooses between the two messages for a service that cannot be
                // installed.
                Controls.Add(new Label
                {
                    Text      = svc.ComingSoon ? s.Step6_CardComingSoon : s.Step6_CardUnavailable,
                    Location  = new Point(6, 114), Size = new Size(158, 28),
                    ForeColor = FormWizard.Muted, BackColor = Color.Transparent,
                    TextAlign = ContentAlignment.MiddleCenter,
                });
            }
        }
    }
}
