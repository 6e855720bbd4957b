/*
 * Event data carrying one diagnostic message string for the DiagnosticMessage event.
 */
using System;

namespace KePubReaderControl
{
    public class DiagnosticMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
