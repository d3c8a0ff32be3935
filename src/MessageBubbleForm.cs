/*
 * Shows one status or result message at a time in a borderless, topmost box near the top-left of
 * the primary screen's working area. ShowMessage sets the text, sizes the box to fit the wrapped
 * text, shows it and optionally starts a 6.5-second hide timer. The timer and the X button both
 * hide the form rather than close it, so the same instance is reused for every message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FrameTranslatePc
{
    internal sealed class MessageBubbleForm : Form
    {
        private readonly Label label;
        private readonly Button closeButton;
        /// <summary>
        /// A Windows Forms timer, so its Tick runs on the UI thread; stopping it inside Tick makes
        /// it fire once per start.
        /// </summary>
        private readonly Timer hideTimer;

        public MessageBubbleForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(16, 32, 51);
            // The 36 px right padding keeps the text clear of the close button.
            Padding = new Padding(16, 12, 36, 12);

            label = new Label();
            label.AutoSize = false;
            label.ForeColor = Color.White;
            label.Font = new Font("Meiryo UI", 10.0F, FontStyle.Bold);
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Dock = DockStyle.Fill;
            Controls.Add(label);

            closeButton = new Button();
            closeButton.Text = "X";
            closeButton.Font = new Font("Meiryo UI", 8.0F, FontStyle.Bold);
            closeButton.ForeColor = Color.White;
            closeButton.BackColor = Color.FromArgb(16, 32, 51);
            closeButton.FlatStyle = FlatStyle.Flat;
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.Size = new Size(24, 24);
            closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            closeButton.Click += delegate
            {
                // Stopping the timer here means no leftover countdown is still running after the
                // user hides the box.
                hideTimer.Stop();
                Hide();
            };
            Controls.Add(closeButton);

            hideTimer = new Timer();
            hideTimer.Interval = 6500;
            hideTimer.Tick += delegate
            {
                hideTimer.Stop();
                Hide();
            };
        }

        public void ShowMessage(string message, bool autoHide)
        {
            label.Text = message;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // The box is the working-area width minus 80, kept between 320 and 720; a 1920 px
            // width gives 720, and a 360 px width gives 320.
            int width = Math.Min(720, Math.Max(320, area.Width - 80));
            // The 52 subtracted from the width is the 16 px left and 36 px right padding, so the
            // measured wrap is what the label shows.
            Size measured = TextRenderer.MeasureText(message, label.Font, new Size(width - 52, 0), TextFormatFlags.WordBreak);
            // The height is the measured text height plus 32, with a minimum of 74.
            Size = new Size(width, Math.Max(74, measured.Height + 32));
            // The close button is placed again after every resize, since the client width may have
            // changed.
            closeButton.Location = new Point(ClientSize.Width - closeButton.Width - 6, 5);
            Location = new Point(area.Left + 24, area.Top + 72);
            if (!Visible)
            {
                Show();
            }
            BringToFront();
            // Every call resets the countdown; with autoHide false the timer stays stopped, so an
            // earlier auto-hiding message cannot hide this one.
            hideTimer.Stop();
            if (autoHide)
            {
                hideTimer.Start();
            }
        }
    }
}
