namespace KePubReaderControl
{
    /// <summary>
    /// A message posted by the viewer page: its type and its text.
    /// </summary>
    public class JavascriptMessageData
    {
        public MessageType MsgType { get; set; }
        public string Message { get; set; }
    }
}
