using System;
using System.Windows.Forms;

namespace KePubReaderControl
{
    public static class ControlExtensions
    {
        /// <summary>
        /// Runs the action at once on the UI thread, or posts it there from any other thread.
        /// </summary>
        public static void InvokeOnUiThreadIfRequired(this Control control, Action action)
        {
            if (control.InvokeRequired)
            {
                control.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
