/*
 * Fixed-size dialog that asks whether to host or join a network game, takes an address and a port,
 * and hands them back as a NetworkSetupResult. The radio buttons decide whether the address box
 * can be edited. Start packs the current control values into Result and closes with OK. Cancel
 * closes with Cancel and leaves Result unset, so callers should read Result only after an OK
 * result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Common
{
    public sealed class NetworkSetupForm : Form
    {
        private readonly RadioButton hostRadio;
        private readonly RadioButton joinRadio;
        private readonly TextBox hostTextBox;
        private readonly NumericUpDown portNumeric;
        private readonly Button startButton;
        private readonly Button cancelButton;

        /// <summary>
        /// Null until Start is clicked, because StartButton_Click is the only place that assigns
        /// it.
        /// </summary>
        public NetworkSetupResult Result { get; private set; }

        public NetworkSetupForm()
        {
            Text = "Network Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(320, 180);

            hostRadio = new RadioButton { Text = "Host game", Location = new Point(20, 20), AutoSize = true, Checked = true };
            joinRadio = new RadioButton { Text = "Join game", Location = new Point(120, 20), AutoSize = true };

            Label hostLabel = new Label { Text = "Host/IP:", Location = new Point(20, 60), AutoSize = true };
            // Starts disabled because Host is checked by default; the radio handlers enable it
            // once Join is chosen.
            hostTextBox = new TextBox { Location = new Point(90, 56), Width = 190, Text = "127.0.0.1", Enabled = false };

            Label portLabel = new Label { Text = "Port:", Location = new Point(20, 95), AutoSize = true };
            // Minimum and Maximum keep the value between 1024 and 65535, so the cast to int in
            // StartButton_Click always fits.
            portNumeric = new NumericUpDown { Location = new Point(90, 92), Width = 90, Minimum = 1024, Maximum = 65535, Value = 7777 };

            startButton = new Button { Text = "Start", Location = new Point(124, 130), Width = 75 };
            cancelButton = new Button { Text = "Cancel", Location = new Point(205, 130), Width = 75 };

            // Both radios run the same expression, so the box follows the Join state whichever
            // button raised the event during a switch.
            hostRadio.CheckedChanged += (_, _) => hostTextBox.Enabled = joinRadio.Checked;
            joinRadio.CheckedChanged += (_, _) => hostTextBox.Enabled = joinRadio.Checked;
            startButton.Click += StartButton_Click;
            cancelButton.Click += (_, _) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            Controls.Add(hostRadio);
            Controls.Add(joinRadio);
            Controls.Add(hostLabel);
            Controls.Add(hostTextBox);
            Controls.Add(portLabel);
            Controls.Add(portNumeric);
            Controls.Add(startButton);
            Controls.Add(cancelButton);
        }

        private void StartButton_Click(object sender, EventArgs e)
        {
            // A blank or whitespace-only address falls back to the loopback address; otherwise
            // surrounding spaces are trimmed. The address is recorded even when hosting.
            Result = new NetworkSetupResult
            {
                IsHost         = hostRadio.Checked,
                HostAddress    = string.IsNullOrWhiteSpace(hostTextBox.Text) ? "127.0.0.1" : hostTextBox.Text.Trim(),
                Port           = (int)portNumeric.Value,
            };
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
