using System;
using System.Drawing;
using System.Windows.Forms;

namespace NordaDex
{
    /// <summary>
    /// A short-lived form that shows nothing and runs its action while it is being shown, so that
    /// what the action opens comes to the front.
    /// </summary>
    public class HideForm : Form
    {
        private readonly Action action;

        public HideForm(Action action)
        {
            this.action = action;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-32000, -32000);
            Size = new Size(1, 1);
            Opacity = 0;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            action?.Invoke();
        }
    }
}
