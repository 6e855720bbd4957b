// Stand-in for CefSharp.WinForms.ChromiumWebBrowser: no Chromium. Once its handle exists it "loads"
// its address, and the viewer page stand-in (ViewerPage) answers every script it is given.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IFrame
    {
        private readonly ViewerPage _page;

        public ChromiumWebBrowser(string address)
        {
            Address = address;
            _page = new ViewerPage(this);
        }

        public event EventHandler IsBrowserInitializedChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
#pragma warning disable CS0067 // no console, status or title in the stand-in: never raised
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event EventHandler<StatusMessageEventArgs> StatusMessage;
        public event EventHandler<TitleChangedEventArgs> TitleChanged;
#pragma warning restore CS0067
        public event EventHandler<JavascriptMessageReceivedEventArgs> JavascriptMessageReceived;

        public string Address { get; }

        /// <summary>
        /// Every script evaluated in the main frame, in order.
        /// </summary>
        public List<string> EvaluatedScripts { get; } = new List<string>();

        public bool DevToolsShown { get; private set; }

        bool IFrame.IsMain => true;

        public IFrame GetMainFrame()
        {
            return this;
        }

        public void ShowDevTools()
        {
            DevToolsShown = true;
        }

        /// <summary>
        /// Posts a message as the page's script does with CefSharp.PostMessage: it reaches
        /// JavascriptMessageReceived on the UI thread.
        /// </summary>
        public void PostMessage(object message)
        {
            BeginInvoke(new Action(() =>
                JavascriptMessageReceived?.Invoke(this, new JavascriptMessageReceivedEventArgs { Message = message })));
        }

        Task<JavascriptResponse> IFrame.EvaluateScriptAsync(string script)
        {
            JavascriptResponse response;
            lock (EvaluatedScripts)
            {
                EvaluatedScripts.Add(script);
                response = _page.Evaluate(script);
            }
            // The script runs at once, in order; its answer comes back a moment later on another
            // thread, as from Chromium's renderer process.
            return Task.Delay(10).ContinueWith(delay => response);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            BeginInvoke(new Action(() =>
            {
                IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { IsLoading = false });
                FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs { Frame = this });
            }));
        }
    }
}
