/*
 * Serves a fresh temporary reader folder over local HTTP on port 8080 and hosts one ReaderControl
 * in a shown form for tests. BookServer creates the folder under a random temp Root and starts
 * python3 http.server on it. ReaderHost builds the control on that same Root, routes the voice's
 * bookmark and stop events into the reader, and records diagnostics, magnified words and reading
 * stops. Its waits pump the message loop while polling, so the events they wait on can be raised
 * in between.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using AxTTSLib;
using CefSharp.WinForms;
using TTSLib;

namespace KePubReaderControl.Tests
{
    /// <summary>
    /// Starts the port-8080 server stand-in over the tests' reader folder, as the README's start command does.
    /// </summary>
    public sealed class BookServer : IDisposable
    {
        /// <summary>
        /// Root is static, so every server and host in the process shares one folder; only
        /// BookServer's constructor creates it on disk.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Process _server;

        public BookServer()
        {
            var readerFolder = Path.Combine(Root, Settings.BOOK_PAGE_ROOT);
            Directory.CreateDirectory(readerFolder);
            _server = Process.Start(new ProcessStartInfo("python3", $"-m http.server 8080 --bind 127.0.0.1 --directory \"{readerFolder}\"")
            {
                UseShellExecute = false
            });
            // Tries a TCP connection every 100 ms; once attempt reaches 100, about ten seconds in,
            // the filter no longer matches and the SocketException escapes the constructor.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 8080).Close();
                    return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // The server is stopped first, then the whole Root tree, reader folder included, is
            // deleted.
            _server.Kill();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// A shown form holding one ReaderControl, joined to a voice and a mark inserter as a host joins them.
    /// </summary>
    public sealed class ReaderHost : IDisposable
    {
        public readonly Form Form = new Form();
        public readonly RefereedVoice Voice = new RefereedVoice();
        public readonly ReaderControl Reader;
        public readonly List<string> Diagnostics = new List<string>();
        public readonly List<string> Words = new List<string>();
        public int ReadingStoppedCount;

        public ReaderHost(ReadingMode mode = ReadingMode.CONTINUOUS, ReadingUnit unit = ReadingUnit.SENTENCE)
        {
            // Gives this thread a WinForms synchronization context, so work posted to it runs when
            // WaitFor pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Reader = new ReaderControl(BookServer.Root, unit, mode, MathReadingVerbosity.VERBOSE, MathReadingStyle.CLEARSPEAK, "FFFF00", "00FF00")
            {
                ReadingRef = Voice,
                InsertMarks = new AxInsertMarks(),
                DiagnosticMessagesEnabled = true
            };
            // Speech events reach the reader only through these subscriptions.
            Voice.Bookmark += Reader.BookmarkEvent;
            Voice.SpeechStopped += Reader.SpeechStoppedEvent;
            Reader.DiagnosticMessage += (sender, e) => Diagnostics.Add(e.Message);
            Reader.MagnifyReadWord += (sender, e) => Words.Add(e.ReadWord);
            Reader.ReadingStopped += (sender, e) => ReadingStoppedCount++;
            Form.Controls.Add(Reader);
            Form.Show();
            Reader.PrepareForUse();
        }

        /// <summary>
        /// Expects the reader's first child control to hold exactly one ChromiumWebBrowser; Single
        /// throws if there are none or several.
        /// </summary>
        public ChromiumWebBrowser Browser => Reader.Controls[0].Controls.OfType<ChromiumWebBrowser>().Single();

        public List<string> Scripts
        {
            get
            {
                // Copies the list while holding a lock on it, so callers enumerate their own
                // snapshot.
                lock (Browser.EvaluatedScripts)
                {
                    return Browser.EvaluatedScripts.ToList();
                }
            }
        }

        public static string BookPath(string name = "book.epub") => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

        /// <summary>
        /// Loads a book and waits until the control has answered the page's LoadingComplete.
        /// </summary>
        public void LoadBook(string name = "book.epub")
        {
            Reader.LoadBook(BookPath(name));
            // Matches by prefix against every script recorded so far.
            WaitFor(() => Scripts.Any(s => s.StartsWith("setJSONPrefs")));
        }

        public void Read()
        {
            // Waits for one stop beyond the count seen before the call: with 2 stops already
            // counted, it returns once the count reaches 3, so Read can be called repeatedly.
            var stops = ReadingStoppedCount;
            Reader.Read();
            WaitFor(() => ReadingStoppedCount > stops);
        }

        public void PostFromPage(MessageType type, string message)
        {
            // Sends the enum as its integer value inside an anonymous object shaped like a message
            // from the page.
            Browser.PostMessage(new { MsgType = (int)type, Message = message });
        }

        /// <summary>
        /// The condition is checked before any pumping, so one that is already true returns at
        /// once; otherwise messages are pumped every 5 ms until it holds or 20 seconds pass.
        /// </summary>
        public void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(20))
                {
                    throw new TimeoutException("The awaited condition never came true.");
                }
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        public void Dispose()
        {
            // Silences the voice and waits until it stops speaking before the form, which holds
            // the reader, is disposed.
            Voice.ShutUpAll();
            WaitFor(() => !Voice.IsSpeaking());
            Form.Dispose();
        }
    }
}
