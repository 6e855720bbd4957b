using System;
using System.Windows.Forms;

namespace KePubReaderControl
{
    /// <summary>
    /// Listens to the window messages of Chromium's render widget.
    /// </summary>
    public class ChromeWidgetMessageInterceptor : NativeWindow
    {
        public ChromeWidgetMessageInterceptor(IntPtr chromeWidgetHandle)
        {
            AssignHandle(chromeWidgetHandle);
        }
    }
}
