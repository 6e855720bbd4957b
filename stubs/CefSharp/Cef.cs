// Stand-in for CefSharp's Cef and CefSettings: no Chromium is started.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public class CefSettings
    {
        public string CachePath { get; set; }
        public List<string> CefCommandLineArgs { get; } = new List<string>();
    }

    public static class Cef
    {
        public static string ChromiumVersion => "none (stand-in)";
        public static string CefVersion => "none (stand-in)";
        public static string CefSharpVersion => typeof(Cef).Assembly.GetName().Version.ToString();
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Like CEF, this can be done only once per process while initialized.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            if (IsInitialized)
            {
                throw new InvalidOperationException("Cef can only be initialized once per process.");
            }
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }
}
