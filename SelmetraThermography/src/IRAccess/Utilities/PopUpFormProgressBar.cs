/*
 * Shows a small dialog holding a 0–100 progress bar. When given a worker, it subscribes to the
 * worker's progress reports, copies each percentage into the bar and closes itself once a report
 * exceeds 98.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// Popup form showing the progress of a background worker.
    /// </summary>
    public class PopUpFormProgressBar : Form
    {
        private IContainer components;
        private SelmetraProgressBar pBar;
        private BackgroundWorker _bw;

        public PopUpFormProgressBar()
        {
            InitializeComponent();
        }

        public PopUpFormProgressBar(BackgroundWorker bw) : this()
        {
            _bw = bw;
            _bw.ProgressChanged += new ProgressChangedEventHandler(BwOnProgressChanged);
        }

        private void BwOnProgressChanged(object sender, ProgressChangedEventArgs progressChangedEventArgs)
        {
            // ProgressBar.Value throws when set outside Minimum..Maximum, so reported percentages
            // must stay within 0..100.
            pBar.Value = progressChangedEventArgs.ProgressPercentage;

            // close the form when the work is done
            if (pBar.Value > 98)
            {
                Close();
            }
        }

        /// <summary>
        /// Builds a 400×40 bar inside a 440×80 client area with 20-pixel margins, a grey
        /// background, and no control box, minimize or maximize buttons, icon or taskbar entry.
        /// </summary>
        private void InitializeComponent()
        {
            pBar = new SelmetraProgressBar();
            pBar.Size = new Size(400, 40);
            pBar.Location = new Point(20, 20);
            pBar.Minimum = 0;
            pBar.Maximum = 100;
            pBar.Value = 0;
            this.Controls.Add(pBar);

            components = new Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Text = "";
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(440, 80);
            ShowIcon = false;
            ShowInTaskbar = false;
            ControlBox = false;
            this.BackColor = Color.FromArgb(120, 120, 120);
            FormBorderStyle = FormBorderStyle.FixedDialog;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    } // EOC
}
