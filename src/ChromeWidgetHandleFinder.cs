/*
 * Searches the child windows under a browser's handle with user32's EnumChildWindows and
 * GetClassName for the first window whose class is Chromium's render widget class. Its handle
 * comes back through the out parameter, and the return value says whether one was found.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using CefSharp.WinForms;

namespace KePubReaderControl
{
    /// <summary>
    /// Finds Chromium's render widget, a child window under the browser's handle, through user32.
    /// Where there is no user32 the call throws.
    /// </summary>
    public static class ChromeWidgetHandleFinder
    {
        private const string RenderWidgetClassName = "Chrome_RenderWidgetHostHWND";

        private delegate bool EnumWindowProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hwndParent, EnumWindowProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        public static bool TryFindHandle(ChromiumWebBrowser browser, out IntPtr chromeWidgetHandle)
        {
            var found = IntPtr.Zero;
            EnumChildWindows(browser.Handle, (hwnd, lParam) =>
            {
                // Class names are read into a 256-character buffer, and GetClassName cuts longer
                // names short, so such names never match.
                var className = new StringBuilder(256);
                GetClassName(hwnd, className, className.Capacity);
                if (className.ToString() != RenderWidgetClassName)
                {
                    return true;
                }
                found = hwnd;
                // Returning false ends the enumeration, so the first matching child is the one
                // kept.
                return false;
            }, IntPtr.Zero);

            // With no match the handle stays IntPtr.Zero and the method returns false.
            chromeWidgetHandle = found;
            return found != IntPtr.Zero;
        }
    }
}
