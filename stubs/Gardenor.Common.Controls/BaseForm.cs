// Stand-in for the Gardenor.Common.Controls library, which cannot be had here: the form base
// class with only the status and message members that MainForm uses.
using System;
using System.Windows.Forms;

namespace Gardenor.Common.Controls
{
    public enum Status
    {
        Stopped,
        Running
    }

    public class BaseForm : Form
    {
        public class StatusChangedEventArgs : EventArgs
        {
            public StatusChangedEventArgs(Status status)
            {
                this.Status = status;
            }

            public Status Status { get; private set; }
        }

        /// <summary>
        /// The form opens Stopped.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.SetStatus(Status.Stopped);
        }

        public void SetStatus(Status status)
        {
            this.OnStatusChanged(new StatusChangedEventArgs(status));
        }

        protected virtual void OnStatusChanged(StatusChangedEventArgs e)
        {
        }

        public void ShowMessage(string text)
        {
            MessageBox.Show(this, text, this.Text);
        }

        /// <summary>
        /// With invoke true the error is shown on the form's own UI thread, so worker threads may call it.
        /// </summary>
        public void ShowError(string text, bool invoke)
        {
            if (invoke)
            {
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    this.ShowError(text, false);
                }));
                return;
            }

            MessageBox.Show(this, text, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
