/*
 * Carries text bound for text-to-speech and whether it is the page's last text.
 */
using System;

namespace KePubReaderControl
{
    public class ReadResponseMessage
    {
        public bool IsLastTextOnPage { get; set; }
        public string StringToSendToTTS { get; set; }

        public override string ToString()
        {
            // Placeholder 0 is the newline, so each field prints on its own line.
            return string.Format("IsLastTextOnPage: {1}{0}TextToSendToTTS: {2}", Environment.NewLine,
                this.IsLastTextOnPage, this.StringToSendToTTS);
        }
    }
}
