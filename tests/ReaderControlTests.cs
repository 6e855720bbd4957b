/*
 * Tests ReaderControl end to end through the ReaderHost helper, which exposes the control, its
 * browser, the scripts sent to the page, the words reported for magnifying, the diagnostics and
 * the count of ReadingStopped events. The BookServer class fixture serves the epubs to every test
 * in the class. Most tests load the sample book first, then call the control or post page
 * messages, and use WaitFor until the asynchronous effects arrive. Checks compare the exact script
 * strings sent, so any change to a script's format shows up here.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CefSharp;
using Newtonsoft.Json;
using Xunit;

namespace KePubReaderControl.Tests
{
    /// <summary>
    /// One test a job, through the control's public calls, the page's messages and the voice's events.
    /// </summary>
    public class ReaderControlTests : IClassFixture<BookServer>
    {
        /// <summary>
        /// Expected text of the sample book: each chapter's title heading and then its paragraphs,
        /// one per line, with the two chapters joined by a newline. Splitting it at spaces and
        /// newlines gives every word in reading order, which the continuous reading test compares
        /// against.
        /// </summary>
        private const string BookText = "The Garden\nThe cat sat in the garden. It watched a bird.\nThe bird flew away!\n" +
                                        "The River\nA boat drifted down the river. The sun was warm.";

        /// <summary>
        /// Folder that LoadBook copies the epub into; after a load it must hold exactly one file,
        /// and after shutdown none.
        /// </summary>
        private static readonly string BooksFolder = Path.Combine(BookServer.Root, Settings.BOOK_PAGE_ROOT, Settings.BOOK_TEMP_DIRECTORY);

        [Fact]
        public void PrepareForUse_HidesThePlaceholderAndDiagnosticsFollowTheSwitch()
        {
            using (var host = new ReaderHost())
            {
                // CEF is initialized once per process: a second call must not initialize it again.
                host.Reader.PrepareForUse();
                // The placeholder is the single Label inside the control's first child; once the
                // control is prepared, it is hidden.
                Assert.False(host.Reader.Controls[0].Controls.OfType<Label>().Single().Visible);

                // Diagnostics are cleared so the counts below come only from ShutDown: none while
                // the switch is off, and exactly one while it is on.
                host.Diagnostics.Clear();
                host.Reader.DiagnosticMessagesEnabled = false;
                host.Reader.ShutDown();
                Assert.Empty(host.Diagnostics);
                host.Reader.DiagnosticMessagesEnabled = true;
                host.Reader.ShutDown();
                Assert.Single(host.Diagnostics);
            }
        }

        [Fact]
        public void LoadBook_CopiesTheBookAndSendsTheSettingsOnLoadingComplete()
        {
            using (var host = new ReaderHost())
            {
                host.LoadBook();
                var copy = Path.GetFileName(Assert.Single(Directory.GetFiles(BooksFolder)));
                Assert.Matches(@"^book_\d{11}\.epub$", copy);
                // The page is told to fetch the copy by a path relative to its address, books/
                // plus the copy's file name. The reading parameters and the Verbose and ClearSpeak
                // preferences follow from the constructor's settings.
                Assert.Contains($"setBooksURL(\"books/{copy}\");", host.Scripts);
                Assert.Contains("setReadingParams('Heather - US English', 2, ReadingUnit.SENTENCE, ReadingMode.CONTINUOUS, 1);", host.Scripts);
                Assert.Contains(host.Scripts, s => s.StartsWith("setJSONPrefs(") && s.Contains("Verbose") && s.Contains("ClearSpeak"));

                // A new book replaces the copy of the one before.
                host.LoadBook();
                // There is still exactly one file after the second load, under a new name, so the
                // earlier copy was removed.
                Assert.NotEqual(copy, Path.GetFileName(Assert.Single(Directory.GetFiles(BooksFolder))));
            }
        }

        [Fact]
        public void Read_SpeaksTheFirstTextAndHighlightsEachWord()
        {
            using (var host = new ReaderHost(ReadingMode.SELF_PACED))
            {
                host.LoadBook();
                host.Read();
                // Self-paced reading speaks one text unit. With sentences as the unit, the heading
                // The Garden, which has no sentence-ending mark, is the whole first unit.
                Assert.Equal(new[] { "The", "Garden" }, host.Words);
                Assert.Contains("changeDualHighlightColor('#00FF00', '#FFFF00');", host.Scripts);
                Assert.Contains("calculateAndStartReading();", host.Scripts);
                // Each word highlight gives the word's first and last character index in the
                // spoken text: The spans 0 to 2, and Garden, after the space at 3, spans 4 to 9.
                Assert.Equal(new[] { "reader.onWordStart(0, 2);", "reader.onWordStart(4, 9);" },
                             host.Scripts.Where(s => s.StartsWith("reader.onWordStart")));
            }
        }

        [Fact]
        public void MathText_IsRenumberedAndHighlightedByBookmark()
        {
            using (var host = new ReaderHost(ReadingMode.SELF_PACED))
            {
                host.LoadBook();
                // Math arrives wrapped in kesmath with the page's bookmark names m7 and m9. The
                // control must speak them as numbered bookmarks 1 and 2 after a preFormattedSapi5
                // tag, yet highlight by the page's names, the unit and then the word for each
                // mark.
                var math = "<kesmath><bookmark mark=\"m7\"/>x <bookmark mark=\"m9\"/>plus y</kesmath>";
                host.PostFromPage(MessageType.StringToRead, JsonConvert.SerializeObject(new ReadResponseMessage { StringToSendToTTS = math }));
                host.WaitFor(() => host.ReadingStoppedCount == 1);

                Assert.Contains(host.Diagnostics, d => d.EndsWith("MKT: <preFormattedSapi5/><bookmark mark=\"1\" />x <bookmark mark=\"2\" />plus y"));
                Assert.Equal(new[] { "reader.highlightMathUnit('m7');", "reader.highlightMathWord('m7');", "reader.highlightMathUnit('m9');", "reader.highlightMathWord('m9');" },
                             host.Scripts.Where(s => s.StartsWith("reader.highlightMath")));
                // Each bookmark reports the word that follows it, x and then plus.
                Assert.Equal(new[] { "x", "plus" }, host.Words);
            }
        }

        [Fact]
        public void SpeechStopped_GoesOnTurnsPagesAndStopsAtTheBooksEndOrAfterOneTextWhenSelfPaced()
        {
            using (var host = new ReaderHost())
            {
                host.LoadBook();
                host.Read();
                // Continuous reading speaks the whole book. It turns the page twice, once into the
                // second chapter and once more after that chapter ends, and reading then stops
                // exactly once.
                Assert.Equal(BookText.Split(' ', '\n'), host.Words);
                Assert.Equal(2, host.Scripts.Count(s => s == "goNextPage();"));
                Assert.Equal(1, host.ReadingStoppedCount);

                host.Words.Clear();
                // The page stays on the last chapter, so self-paced reading from here speaks only
                // that chapter's heading, The River.
                host.Reader.UpdateReadingMode(ReadingMode.SELF_PACED);
                host.Read();
                Assert.Equal(new[] { "The", "River" }, host.Words);
            }
        }

        [Fact]
        public void StopReading_EndsSpeechAndReadingDoesNotGoOn()
        {
            using (var host = new ReaderHost())
            {
                host.LoadBook();
                host.Reader.Read();
                // Wait for the first word so that speech is under way when StopReading is called.
                host.WaitFor(() => host.Words.Count == 1);
                Assert.True(host.Reader.IsReading());

                host.Reader.StopReading();
                host.WaitFor(() => host.ReadingStoppedCount == 1);
                Assert.False(host.Reader.IsReading());
                Assert.Contains("pauseReading();", host.Scripts);
                // The page is told to pause and is never asked for the next text on the same page.
                Assert.DoesNotContain("continueReadingTextOnSamepage();", host.Scripts);
            }
        }

        [Fact]
        public void Selection_GivesTheTrimmedTextAndItsFirstWord()
        {
            using (var host = new ReaderHost())
            {
                host.LoadBook();
                // A selection with spaces at both ends is reported trimmed, and the selected word
                // is the first word of the trimmed text.
                host.PostFromPage(MessageType.NewSelectionDetected, " sat in the garden ");
                // The page's message reaches the control through the UI message loop, so the test
                // waits for it.
                host.WaitFor(() => host.Reader.GetCurrentlySelectedText() != string.Empty);
                Assert.Equal("sat in the garden", host.Reader.GetCurrentlySelectedText());
                Assert.Equal("sat", host.Reader.GetCurrentlySelectedWord());

                host.PostFromPage(MessageType.NewSelectionDetected, "bird");
                // A one-word selection gives that word both as the text and as the word.
                host.WaitFor(() => host.Reader.GetCurrentlySelectedText() == "bird");
                Assert.Equal("bird", host.Reader.GetCurrentlySelectedWord());
            }
        }

        [Fact]
        public void GetAllText_GivesTheWholeBookAndIsRefusedBeforeABookIsLoaded()
        {
            using (var host = new ReaderHost())
            {
                // Asking for the text before any book is loaded throws InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => host.Reader.GetAllText());
                host.LoadBook();
                Assert.Equal(BookText, host.Reader.GetAllText());
            }
        }

        [Fact]
        public void GetAllTextByChapter_GivesEachChapterAndASingleOneAsAllText()
        {
            using (var host = new ReaderHost())
            {
                host.LoadBook();
                var chapters = host.Reader.GetAllTextByChapter();
                Assert.Equal(new[] { "The Garden", "The River" }, chapters.Select(c => c.Title));
                Assert.Equal(BookText, string.Join("\n", chapters.Select(c => c.Text)));

                // A book with a single chapter gives one entry titled All Text, whose text equals
                // GetAllText.
                host.LoadBook("one-chapter.epub");
                var chapter = Assert.Single(host.Reader.GetAllTextByChapter());
                Assert.Equal("All Text", chapter.Title);
                Assert.Equal(host.Reader.GetAllText(), chapter.Text);
            }
        }

        [Fact]
        public void Navigation_StopsReadingAndMovesThroughTheBook()
        {
            using (var host = new ReaderHost(ReadingMode.SELF_PACED))
            {
                host.LoadBook();
                // NextPage moves to the second chapter, whose sentence units are The River, A boat
                // drifted down the river., and The sun was warm. FastFoward moves from the first
                // unit to the second, so self-paced reading speaks A boat drifted down the river.
                host.Reader.NextPage();
                host.Reader.FastFoward();
                host.Read();
                Assert.Equal("A boat drifted down the river.".Split(' '), host.Words);

                host.Reader.Rewind();
                host.Reader.PreviousPage();
                var scripts = host.Scripts;
                var moves = new[] { "goNextPage();", "reader.fastForward(ReadingUnit.SENTENCE);", "reader.rewind(ReadingUnit.SENTENCE);", "goPreviousPage();" };
                Assert.Equal(moves, scripts.Where(moves.Contains));
                // Each of the four moves is sent right after pauseReading();, so every navigation
                // call stops reading first.
                Assert.All(moves, move => Assert.Equal("pauseReading();", scripts[scripts.IndexOf(move) - 1]));
            }
        }

        [Fact]
        public void FontSize_StepsByFiveWithinItsLimits()
        {
            using (var host = new ReaderHost())
            {
                host.LoadBook();
                host.Reader.IncreaseFontSize();
                host.Reader.SetFontSize(29);
                host.Reader.SetFontSize(501);
                host.Reader.SetFontSize(30);
                host.Reader.SetFontSize(500);
                host.Reader.DefaultFontSize();
                for (var i = 0; i < 21; i++)
                {
                    host.Reader.DecreaseFontSize();
                }
                host.Reader.IncreaseFontSize();

                // IncreaseFontSize takes 100 to 105. Sizes 29 and 501 send nothing while 30 and
                // 500 are sent, so sizes from 30 to 500 are accepted. DefaultFontSize sends 100,
                // and the decreases then step by 5 from 95 down to 5.
                var sizes = new[] { 105, 30, 500, 100 }.Concat(Enumerable.Range(1, 19).Select(i => 100 - 5 * i)).Concat(new[] { 5 });
                Assert.Equal(sizes.Select(size => $"setFontSize(\"{size}%\");"), host.Scripts.Where(s => s.StartsWith("setFontSize")));
            }
        }

        [Fact]
        public void ReadingSettings_AreSentToThePageAndUsed()
        {
            using (var host = new ReaderHost())
            {
                host.LoadBook();
                host.Reader.UpdateReadingMode(ReadingMode.SELF_PACED);
                host.Reader.UpdateReadingUnit(ReadingUnit.WORD);
                host.Reader.UpdateMathReadingSettings(MathReadingVerbosity.TERSE, MathReadingStyle.SIMPLESPEAK);
                // Each update resends the whole parameter string, so the mode change still shows
                // SENTENCE and the later unit change shows WORD.
                Assert.Contains("setReadingParams('Heather - US English', 2, ReadingUnit.SENTENCE, ReadingMode.SELF_PACED, 1);", host.Scripts);
                Assert.Contains("setReadingParams('Heather - US English', 2, ReadingUnit.WORD, ReadingMode.SELF_PACED, 1);", host.Scripts);
                var prefs = host.Scripts.Last(s => s.StartsWith("setJSONPrefs("));
                Assert.Contains("Terse", prefs);
                Assert.Contains("SimpleSpeak", prefs);

                host.Read();
                // With words as the unit and self-paced mode, reading speaks the single word The.
                Assert.Equal(new[] { "The" }, host.Words);
            }
        }

        [Fact]
        public void HighlightColors_FromBgrValuesAreSentAsRgbAndInvalidOnesRefused()
        {
            using (var host = new ReaderHost(ReadingMode.SELF_PACED))
            {
                host.LoadBook();
                // Colors are given as BGR integers with red in the low byte, and the second
                // argument is sent first. 0x0000FF is red, #FF0000, and 0x123456 has blue 12,
                // green 34 and red 56, giving #563412.
                host.Reader.UpdateHighlightColors(0x0000FF, 0x123456);
                Assert.Equal("changeDualHighlightColor('#563412', '#FF0000');", host.Scripts.Last(s => s.StartsWith("changeDualHighlightColor")));
                // A negative value is refused with ArgumentException and leaves the colors set
                // above in place.
                Assert.Throws<ArgumentException>(() => host.Reader.UpdateHighlightColors(-1, 0));

                // Reading sends the colors set here rather than the green and yellow seen in the
                // reading test.
                host.Read();
                Assert.Equal("changeDualHighlightColor('#563412', '#FF0000');", host.Scripts.Last(s => s.StartsWith("changeDualHighlightColor")));
            }
        }

        [Fact]
        public void ShowDevTools_OpensThemOnlyOnceTheBrowserIsReady()
        {
            using (var host = new ReaderHost())
            {
                // Called before the browser is ready, this does nothing and is not kept for later:
                // no dev tools are shown until the call is repeated after loading.
                host.Reader.ShowDevTools();
                host.LoadBook();
                Assert.False(host.Browser.DevToolsShown);
                host.Reader.ShowDevTools();
                Assert.True(host.Browser.DevToolsShown);
            }
        }

        [Fact]
        public void ShutDown_UnhooksTheBrowserAndDeletesTheBookCopy()
        {
            using (var host = new ReaderHost())
            {
                host.LoadBook();
                // ShutDown deletes the book copy and stops handling page messages: a selection
                // posted afterwards, given twenty passes of the message loop, leaves the selected
                // text empty.
                host.Reader.ShutDown();
                Assert.Empty(Directory.GetFiles(BooksFolder));
                host.PostFromPage(MessageType.NewSelectionDetected, "bird");
                for (var i = 0; i < 20; i++)
                {
                    Application.DoEvents();
                }
                Assert.Empty(host.Reader.GetCurrentlySelectedText());

                // Destroying the control's handle shuts it down too.
                host.LoadBook();
            }
            Assert.Empty(Directory.GetFiles(BooksFolder));

            // After ShutdownCef, Cef reports that it is no longer initialized.
            ReaderControl.ShutdownCef();
            Assert.False(Cef.IsInitialized);
        }
    }
}
