/*
 * Shows a fixed-size status dialog whose label and progress bar can be updated from any thread.
 * SetStatus and SetProgress re-post themselves to the UI thread via BeginInvoke. SetMax sets the
 * total that SetProgress divides by, so it should come before progress reports.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace UlibkaLoader
{
    sealed class ProgressForm : Form
    {
        readonly Label _label = new Label();
        readonly ProgressBar _bar = new ProgressBar();
        /// <summary>
        /// Starts at 1 so SetProgress can divide before SetMax is called.
        /// </summary>
        long _max = 1;

        public ProgressForm()
        {
            Text = "Ulibka Launcher";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 110);
            BackColor = Color.FromArgb(14, 14, 18);
            ForeColor = Color.White;

            _label.SetBounds(16, 18, 388, 40);
            _label.Text = "Подготовка...";

            _bar.SetBounds(16, 66, 388, 22);
            _bar.Style = ProgressBarStyle.Continuous;
            // A fixed 0..1000 range keeps the scaling independent of the real total.
            _bar.Maximum = 1000;

            Controls.Add(_label);
            Controls.Add(_bar);
        }

        public void SetStatus(string text)
        {
            if (InvokeRequired)
            {
                // BeginInvoke queues the call without blocking the worker thread.
                BeginInvoke(new Action(() => SetStatus(text)));
                return;
            }
            _label.Text = text;
        }

        public void SetMax(long max)
        {
            // Clamped to at least 1 so SetProgress never divides by zero, e.g. SetMax(0) stores 1.
            _max = Math.Max(1, max);
        }

        public void SetProgress(long done)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetProgress(done)));
                return;
            }
            // Progress is scaled to the bar's fixed 0..Maximum range and capped at Maximum, e.g. 250 of
            // 1000 bytes gives 250. A negative done gives a negative value, which the bar rejects.
            _bar.Value = (int)Math.Min(_bar.Maximum, done * _bar.Maximum / _max);
        }
    }
}
