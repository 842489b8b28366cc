/*
 * A small fixed-size window with no close, minimise or maximise buttons, showing one status line
 * while long work runs elsewhere; SetStatus may be called from any thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValbeRia
{
    internal class BusyForm : Form
    {
        private readonly Label _label;
        public BusyForm(string title)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false; ControlBox = false;
            Width = 440; Height = 130;
            BackColor = Color.White;
            Icon = Shell.LoadIcon();
            _label = new Label { Left = 24, Top = 34, Width = 380, Height = 46,
                Text = "准备中…", Font = new Font("Microsoft YaHei UI", 9.5f), ForeColor = Color.FromArgb(55, 65, 81) };
            Controls.Add(_label);
        }
        /// <summary>
        /// Off the UI thread, the update is queued with BeginInvoke and skipped if the form is
        /// disposed by then. Every exception is swallowed so a closing form cannot fail the worker.
        /// </summary>
        public void SetStatus(string text)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => { if (!IsDisposed) _label.Text = text; }));
                }
                else _label.Text = text;
            }
            catch { }
        }
    }
}
