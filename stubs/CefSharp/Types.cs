// Stand-in for the CefSharp types that ReaderControl reads: frames, script responses, event args.
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CefSharp
{
    public interface IFrame
    {
        bool IsMain { get; }
        Task<JavascriptResponse> EvaluateScriptAsync(string script);
    }

    public class JavascriptResponse
    {
        public string Message { get; set; }
        public object Result { get; set; }
        public bool Success { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool IsLoading { get; set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public int Line { get; set; }
        public string Source { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// This stub's StatusMessageEventArgs carries no text, unlike CefSharp's, which has a Value
    /// property with the status text.
    /// </summary>
    public class StatusMessageEventArgs : EventArgs
    {
    }

    public class TitleChangedEventArgs : EventArgs
    {
        public string Title { get; set; }
    }

    public class JavascriptMessageReceivedEventArgs : EventArgs
    {
        public object Message { get; set; }

        public T ConvertMessageTo<T>()
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(Message));
        }
    }
}
