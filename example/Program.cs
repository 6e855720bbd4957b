/*
 * Runs the reader as a small program. It builds a window filled by one ReaderControl and routes
 * the speech voice's bookmark and stop events into the control. Once the window is shown, it
 * prepares the control, loads the epub whose path is the first argument and starts reading. When
 * the control reports that reading stopped, the window closes, Application.Run returns and CEF is
 * shut down last.
 */
using System;
using System.Windows.Forms;
using AxTTSLib;
using KePubReaderControl;
using TTSLib;

namespace KePubReaderExample
{
    /// <summary>
    /// A form holding one ReaderControl that reads the epub named on the command line aloud and
    /// closes when reading stops.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var voice = new RefereedVoice();
            var reader = new ReaderControl(AppDomain.CurrentDomain.BaseDirectory, ReadingUnit.SENTENCE, ReadingMode.CONTINUOUS,
                                           MathReadingVerbosity.VERBOSE, MathReadingStyle.CLEARSPEAK)
            {
                Dock = DockStyle.Fill,
                ReadingRef = voice,
                InsertMarks = new AxInsertMarks(),
                DiagnosticMessagesEnabled = true
            };
            voice.Bookmark += reader.BookmarkEvent;
            voice.SpeechStopped += reader.SpeechStoppedEvent;
            reader.DiagnosticMessage += (sender, e) => Console.WriteLine("Diagnostic: " + e.Message);
            reader.MagnifyReadWord += (sender, e) => Console.WriteLine("Word: " + e.ReadWord);

            var form = new Form { Text = "KePubReaderControl example" };
            form.Controls.Add(reader);
            reader.ReadingStopped += (sender, e) =>
            {
                Console.WriteLine("ReadingStopped");
                form.Close();
            };
            // The epub path must be given as the first argument, and PrepareForUse, LoadBook and
            // Read must run in this order.
            form.Shown += (sender, e) =>
            {
                reader.PrepareForUse();
                reader.LoadBook(args[0]);
                reader.Read();
            };

            Application.Run(form);
            ReaderControl.ShutdownCef();
        }
    }
}
