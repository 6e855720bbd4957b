/*
 * Hosts a Chromium browser that shows an ePub viewer page, and drives a text-to-speech voice from
 * that page's messages. LoadBook disposes any old browser and builds a new one. It then pumps UI
 * messages until the main frame has loaded, copies the book into a temp directory under a
 * time-stamped name, and passes its relative path to the page. Page messages arrive in
 * OnBrowserJavascriptMessageReceived. LoadingComplete pushes the reading and math settings to the
 * page, and StringToRead marks up the text and speaks it through ReadingRef. Word progress comes
 * in through the public BookmarkEvent, which highlights the word in the page and raises
 * MagnifyReadWord. The end of speech comes in through SpeechStoppedEvent, which continues, turns
 * the page or raises ReadingStopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using AxTTSLib;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using TTSLib;

namespace KePubReaderControl
{
    public partial class ReaderControl : UserControl
    {
        /// <summary>
        /// When false, both SendDiagnosticMessage overloads drop the message, and the formatting
        /// overload skips String.Format entirely; the default is false, so nothing is raised until
        /// a host turns it on.
        /// </summary>
        public bool DiagnosticMessagesEnabled { get; set; }

        /// <summary>
        /// Raised synchronously on the caller's thread, which includes CefSharp event handlers such
        /// as console and JavaScript messages; CefSharp fires those off the WinForms UI thread.
        /// </summary>
        public event EventHandler<DiagnosticMessageEventArgs> DiagnosticMessage;

        protected virtual void OnDisplayMessage(DiagnosticMessageEventArgs e)
        {
            DiagnosticMessage?.Invoke(this, e);
        }

        /// <summary>
        /// Raised from SpeechStoppedEvent after a manual stop or when a unit ends in non-continuous
        /// mode. It is also raised, marshalled to the UI thread, when a continuous-mode page turn
        /// fails.
        /// </summary>
        public event EventHandler<EventArgs> ReadingStopped;

        protected virtual void OnReadingStopped(EventArgs e)
        {
            ReadingStopped?.Invoke(this, e);
        }

        /// <summary>
        /// Each event carries one word cut from the text being spoken, with inclusive start and end
        /// indexes, by GenerateMagnifierWordEvent.
        /// </summary>
        public event EventHandler<MagnifyReadWordEventArgs> MagnifyReadWord;

        protected virtual void OnMagnifyReadWord(MagnifyReadWordEventArgs e)
        {
            MagnifyReadWord?.Invoke(this, e);
        }

        #region Private Data Members

        //IMPORTANT NOTE
        // Share one instance between all Cef Browsers
        private static bool CefHasBeenInitialized;
        /// <summary>
        /// When null, StopTtsReadingInProgress returns false, so Read does nothing and IsReading
        /// reports false; ProcessStringToReadMessage calls Speak on it directly, so it must be set
        /// before any text arrives.
        /// </summary>
        private TTSLib.RefereedVoice _readingRef;
        /// <summary>
        /// Converts plain text into the marked string that is spoken; only the non-math path of
        /// ProcessStringToReadMessage uses it.
        /// </summary>
        private AxTTSLib.AxInsertMarks _insertMarks;
        private CefSharp.WinForms.ChromiumWebBrowser _browser;
        /// <summary>
        /// Assigned once the native Chrome widget handle is found by the background search in
        /// SetupChromeWidgetMessageInterceptor.
        /// </summary>
        private ChromeWidgetMessageInterceptor _chromeWidgetMessageInterceptor;
        /// <summary>
        /// Replaced on every GetAllTextByChapter call, built from the JSON the page returns.
        /// </summary>
        private AudioFileDataManager _audioFileDataManager;
        private readonly string _readerControlRootDirectory = string.Empty;
        /// <summary>
        /// The description strings of unit and mode are inserted unquoted into setReadingParams,
        /// fastForward and rewind, so they must read as JavaScript values.
        /// </summary>
        private ReadingUnit _currentReadingUnit = ReadingUnit.SENTENCE;
        private ReadingMode _currentReadingMode = ReadingMode.CONTINUOUS;
        /// <summary>
        /// Reset to false for each new browser and set to true only when its main frame finishes
        /// loading. EvaluateJavascriptFunction throws while it is false, and LoadBook waits on it.
        /// </summary>
        private bool _browserIsReady;
        /// <summary>
        /// Updated by NewSelectionDetected page messages and cleared on each LoadBook.
        /// </summary>
        private string _currentSelectedText = string.Empty;
        /// <summary>
        /// Colour strings are sent with a '#' prepended by the script text; Read applies them only
        /// when both word and unit colours are non-empty.
        /// </summary>
        private string _wordHighlightColor = string.Empty;
        private string _unitHighlightColor = string.Empty;
        /// <summary>
        /// Holds the bare file name, not a path, of the book copy in the temp directory;
        /// CleanUpTempDirectory deletes only a file with exactly this name.
        /// </summary>
        private string _loadedFileName = string.Empty;
        /// <summary>
        /// Plain text of the math XML (its InnerText); in math mode the word walk and magnifier
        /// index into this string instead of _textToRead.
        /// </summary>
        private string _mathText = string.Empty;
        /// <summary>
        /// Keys are mark numbers 1..n in document order and values are the original bookmark
        /// attribute values; the map is cleared for every new string to read.
        /// </summary>
        private readonly Dictionary<int, string> _mathBookmarkMap = new Dictionary<int, string>();
        private MathReadingVerbosity _mathReadingVerbosity;
        private MathReadingStyle _mathReadingStyle;
        private string _textToRead = string.Empty;
        /// <summary>
        /// The string actually passed to Speak: SAPI-marked text for plain text, or the prefixed
        /// bookmark XML for math.
        /// </summary>
        private string _markedText = string.Empty;
        /// <summary>
        /// Font size as a percentage, changed in steps of _fontDelta and sent to the page as "N%".
        /// </summary>
        private int _currentFontSize = 100;
        private readonly int _fontDelta = 5;
        /// <summary>
        /// Tells SpeechStoppedEvent that the end of speech followed a StopReading call rather than
        /// the end of the text. StopReading sets it, and LoadBook and the public Read clear it.
        /// </summary>
        private bool _readingStoppedManually;
        /// <summary>
        /// Copied from IsLastTextOnPage of each StringToRead message; it picks the page-turn branch
        /// in SpeechStoppedEvent.
        /// </summary>
        private bool _readingLastTextOnPage;
        private bool _isReadingMath;
        /// <summary>
        /// Cursor passed to Utilities.GetNextWord and updated through its out parameter, so each
        /// bookmark advances one word; it is reset to 0 for each new string.
        /// </summary>
        private int _nextWordIndex;

        #endregion

        #region Public Properties

        public TTSLib.RefereedVoice ReadingRef
        {
            get { return _readingRef; }
            set { _readingRef = value; }
        }

        /// <summary>
        /// Write-only; the host supplies the mark-insertion control and it cannot be read back.
        /// </summary>
        public AxTTSLib.AxInsertMarks InsertMarks
        {
            set { _insertMarks = value; }
        }
        #endregion

        #region Construction
        /// <summary>
        /// Stores paths and reading options, then builds the designer controls; no browser exists
        /// until LoadBook runs.
        /// </summary>
        public ReaderControl(string readerControlRootDirectory, 
                             ReadingUnit unit, 
                             ReadingMode mode, 
                             MathReadingVerbosity mathVerbosity, 
                             MathReadingStyle mathStyle,
                             string wordHighlightColor = "", 
                             string unitHighlightColor = "")
        {
            // Save the application paths
            _readerControlRootDirectory = readerControlRootDirectory;

            //Initialize some default values
            _currentReadingUnit = unit;
            _currentReadingMode = mode;
            _wordHighlightColor = wordHighlightColor;
            _unitHighlightColor = unitHighlightColor;

            // Set the Math options
            _mathReadingVerbosity = mathVerbosity;
            _mathReadingStyle = mathStyle;
            // Creates _viewPanel, which InitializeBrowser later adds each browser to, so it must
            // run before any LoadBook.
            InitializeComponent();
            SendDiagnosticMessage("Component Initialization Complete - ReadingUnit: {0}  ReadingMode: {1}.",
                                 _currentReadingUnit.GetDescription(),
                                 _currentReadingMode.GetDescription());
        }

        /// <summary>
        /// Detaches the six handlers WireBrowserControlEvents added and deletes the temp book copy.
        /// It runs again when the handle is destroyed; repeated runs are harmless because removing
        /// an unattached handler does nothing and the cleanup returns once the file is gone.
        /// </summary>
        public void ShutDown()
        {
            SendDiagnosticMessage("The is the application closing clean up");
            WireBrowserControlEvents(_browser, true);
            CleanUpTempDirectory();
        }

        /// <summary>
        /// Ties cleanup to handle destruction so the temp copy is removed even if the host never
        /// calls ShutDown.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            base.OnHandleDestroyed(e);
            ShutDown();
        }

        /// <summary>
        /// The static flag makes Cef.Initialize run at most once per process, which CefSharp
        /// requires; the flag has no lock, so calls are expected on a single thread.
        /// </summary>
        private static void InitializeCef()
        {
            if (CefHasBeenInitialized)
            {
                return;
            }

            //Cannot Share the CefSettings objects
            var cefSettings = new CefSettings
            {
                CachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"CefSharp.Welnemex3000\Cache"),
            };

            // Chromium command-line switch, passed without a value, that turns on media stream
            // support.
            cefSettings.CefCommandLineArgs.Add("enable-media-stream");

            CefSharp.Cef.Initialize(cefSettings);

            CefHasBeenInitialized = true;
        }

        /// <summary>
        /// Calls Cef.Shutdown only if this class initialised Cef; the flag is not reset afterwards.
        /// </summary>
        public static void ShutdownCef()
        {
            if (CefHasBeenInitialized)
            {
                Cef.Shutdown();
            }
        }

        private void InitializeBrowser()
        {
            // Reset browser ready state on new instance.
            _browserIsReady = false;

            // LoadBook creates a fresh instance for every book after disposing the previous one.
            _browser = new ChromiumWebBrowser("http://localhost:8080/epubViewer.html");

            WireBrowserControlEvents(_browser);
           
            // This lambda is separate from OnLoadingStateChanged and is not removed by
            // WireBrowserControlEvents; it goes away when LoadBook disposes the browser.
            _browser.LoadingStateChanged += (sender, args) =>
            {
                if (!args.IsLoading)
                {
                    SendDiagnosticMessage("LoadingStateChanged - All resources have been loaded.");
                }
            };


            //Wait for the MainFrame to finish loading
            _browser.FrameLoadEnd += (sender, args) =>
            {
                //Wait for the MainFrame to finish loading
                if (args.Frame.IsMain)
                {
                    SendDiagnosticMessage("MainFrame finished loading.");

                    var version = $"Chromium: {Cef.ChromiumVersion}, CEF: {Cef.CefVersion}, CefSharp: {Cef.CefSharpVersion}";
                    var environment = Environment.Is64BitProcess ? "x64" : "x86";
                    var message = $"Environment: {environment}";
                    SendDiagnosticMessage("{0}, {1}", version, message);

                    // This is the only place readiness becomes true; subframe loads are ignored,
                    // and LoadBook's wait loop ends once this runs.
                    _browserIsReady = true;
                }
            };
            _browser.Parent = this;
            // The browser is added to the docked panel so it takes up the control's view area.
            _viewPanel.Controls.Add(_browser);
            _viewPanel.PerformLayout();
            SendDiagnosticMessage("BrowserForm has been initialized!");
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Serialises the four preferences and escapes every double quote so the JSON can sit
        /// inside the double-quoted argument of setJSONPrefs; for example {"lang":"en"} becomes
        /// {\"lang\":\"en\"}.
        /// </summary>
        private string BuildMathPrefJson()
        {
            return JsonConvert.SerializeObject(new
            {
                lang = "en",
                mathProcessor = "SAPI5",
                verbosity = _mathReadingVerbosity.GetDescription(),
                style = _mathReadingStyle.GetDescription()
            }).Replace("\"", "\\\"");
        }

        /// <summary>
        /// With remove true it detaches the same six handlers it attaches otherwise; a null browser
        /// is ignored, which lets ShutDown run before any book was loaded.
        /// </summary>
        private void WireBrowserControlEvents(ChromiumWebBrowser browser, bool remove = false)
        {
            if (browser == null)
            {
                return;
            }

            if (remove)
            {
                browser.IsBrowserInitializedChanged -= OnIsBrowserInitializedChanged;
                browser.LoadingStateChanged -= OnLoadingStateChanged;
                browser.ConsoleMessage -= OnBrowserConsoleMessage;
                browser.StatusMessage -= OnBrowserStatusMessage;
                browser.TitleChanged -= OnBrowserTitleChanged;
                browser.JavascriptMessageReceived -= OnBrowserJavascriptMessageReceived;
                return;
            }

            browser.IsBrowserInitializedChanged += OnIsBrowserInitializedChanged;
            browser.LoadingStateChanged += OnLoadingStateChanged;
            browser.ConsoleMessage += OnBrowserConsoleMessage;
            browser.StatusMessage += OnBrowserStatusMessage;
            browser.TitleChanged += OnBrowserTitleChanged;
            browser.JavascriptMessageReceived += OnBrowserJavascriptMessageReceived;
        }

        /// <summary>
        /// Appends day-of-month, hour, minute, second and millisecond to the base name; for example
        /// "book.epub" on day 7 at 14:03:09.125 becomes "book_07140309125.epub". Null or empty
        /// input throws ArgumentException.
        /// </summary>
        private static string GenerateUniqueFileName(string sourceFileName)
        {
            if (string.IsNullOrEmpty(sourceFileName))
            {
                throw new ArgumentException("The source filename cannot be null or empty.");
            }

            var filename = Path.GetFileNameWithoutExtension(sourceFileName);
            var extension = Path.GetExtension(sourceFileName);
            var now = DateTime.Now.ToString("ddHHmmssfff");

            return $"{filename}_{now}{extension}";
        }

        /// <summary>
        /// Deletes at most one file, the one whose name equals _loadedFileName, using an exact
        /// string comparison; other files in the temp directory are left alone, and a missing
        /// directory or empty name makes it return.
        /// </summary>
        private void CleanUpTempDirectory()
        {
            if (string.IsNullOrEmpty(_loadedFileName))
            {
                return;
            }

            var temp = Path.Combine(_readerControlRootDirectory, Settings.BOOK_PAGE_ROOT, Settings.BOOK_TEMP_DIRECTORY);
            if (!Directory.Exists(temp))
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(temp))
            {
                if (Path.GetFileName(file) != _loadedFileName)
                {
                    continue;
                }

                File.Delete(file);
                return;
            }
        }

        private void SendDiagnosticMessage(string msg)
        {
            if (DiagnosticMessagesEnabled)
            {
                OnDisplayMessage(new DiagnosticMessageEventArgs { Message = msg });
            }
        }

        /// <summary>
        /// Checks the flag before formatting so disabled diagnostics cost nothing; callers may
        /// reorder placeholders, for example putting Environment.NewLine at {0}.
        /// </summary>
        private void SendDiagnosticMessage(string fmt, params object[] args)
        {
            if (!DiagnosticMessagesEnabled)
            {
                return;
            }
            SendDiagnosticMessage(String.Format(fmt, args));
        }

        /// <summary>
        /// The end index is inclusive: start 4 and end 8 give Substring(4, 5). Empty text, negative
        /// indexes or an end before the start raise nothing.
        /// </summary>
        private void GenerateMagnifierWordEvent(string textToRead, int wordStartIndex, int wordEndIndex)
        {
            if (string.IsNullOrEmpty(textToRead))
            {
                return;
            }

            if ((wordStartIndex < 0) || (wordEndIndex < 0) || (wordEndIndex < wordStartIndex))
            {
                return;
            }

            var word = textToRead.Substring(wordStartIndex, (wordEndIndex - wordStartIndex) + 1);
            SendDiagnosticMessage("Magnifier Word: {0}", word);
            OnMagnifyReadWord(new MagnifyReadWordEventArgs { ReadWord = word });
        }

        /// <summary>
        /// Returns true whenever a voice exists, whether or not it was speaking, so callers use it
        /// as "a voice is available" after silencing any speech.
        /// </summary>
        private bool StopTtsReadingInProgress()
        {
            if (_readingRef == null)
            {
                return false;
            }

            if (_readingRef.IsSpeaking())
            {
                _readingRef.ShutUpAll();
            }

            return true;
        }

        /// <summary>
        /// The checks throw from the call itself rather than through the returned task. A missing
        /// trailing semicolon is added, so "goNextPage()" is sent as "goNextPage();".
        /// </summary>
        private Task<JavascriptResponse> EvaluateJavascriptFunction(string function)
        {
            if (_browserIsReady == false)
            {
                throw new InvalidOperationException("The CEF browser has not been initialized prior to requesting a function evaluation.");
            }

            if (string.IsNullOrEmpty(function))
            {
                throw new ArgumentException("An empty function string cannot be evaluated.");
            }

            if (!function.EndsWith(";"))
            {
                function += ";";
            }

            return _browser.GetMainFrame().EvaluateScriptAsync(script: function);
        }

        /// <summary>
        /// With no arguments the format string is sent verbatim, so scripts containing braces are
        /// not run through string.Format.
        /// </summary>
        private Task<JavascriptResponse> EvaluateJavascriptFunction(string fmt, params object[] args)
        {
            return EvaluateJavascriptFunction(args.Length == 0 ? fmt : string.Format(fmt, args));
        }

        private void HandleReadingStoppedMessage()
        {
            SendDiagnosticMessage("HandleReadingStoppedMessage");
        }

        /// <summary>
        /// Quietly skips when the browser is not ready; the stored values are pushed again on the
        /// next LoadingComplete message.
        /// </summary>
        private async void SetMathPreferences()
        {
            if (_browserIsReady == false)
            {
                return;
            }

            var json = BuildMathPrefJson();
            SendDiagnosticMessage("Set MATH Preferences:{0}{1}", Environment.NewLine, json);
            var response = await EvaluateJavascriptFunction("setJSONPrefs(\"{0}\");",json);

            SendDiagnosticMessage("SetMathPreferences-> Msg: {0}, Result: {1}, Success: {2}", response.Message, response.Result, response.Success);
        }

        /// <summary>
        /// The unit and mode descriptions are placed unquoted into the script, and the call goes
        /// through EvaluateJavascriptFunction's readiness check.
        /// </summary>
        private async void SetReadingParameters()
        {
            var response = await EvaluateJavascriptFunction("setReadingParams('Heather - US English', 2, {0}, {1}, 1);",
                                                      _currentReadingUnit.GetDescription(),
                                                      _currentReadingMode.GetDescription());

            SendDiagnosticMessage("SetReadingParameters-> Msg: {0}, Result: {1}, Success: {2}", response.Message, response.Result, response.Success);
        }

        /// <summary>
        /// Does nothing without a voice. Otherwise it silences speech, then either asks the page to
        /// continue on the same page or applies the highlight colours and starts from the page's
        /// calculated position. Speech itself begins only when a StringToRead message is processed.
        /// </summary>
        private async void Read(bool continueReading=false)
        {
            SendDiagnosticMessage("Read called with continueReading: {0}", continueReading);
            if (StopTtsReadingInProgress())
            {
                if (continueReading)
                {
                    await EvaluateJavascriptFunction("continueReadingTextOnSamepage();");
                }
                else
                {
                    if (!string.IsNullOrEmpty(_wordHighlightColor) && !string.IsNullOrEmpty(_unitHighlightColor))
                    {
                        // The unit colour comes first and the word colour second, the same order
                        // UpdateHighlightColors uses.
                        await EvaluateJavascriptFunction("changeDualHighlightColor('#{0}', '#{1}');",
                            _unitHighlightColor, _wordHighlightColor);
                    }

                    await EvaluateJavascriptFunction("calculateAndStartReading();");
                }
            }
        }

        /// <summary>
        /// Resets all per-string state first, so a null or empty message, or one with no text,
        /// leaves nothing stale from the previous string.
        /// </summary>
        private void ProcessStringToReadMessage(string message)
        {
            _markedText = string.Empty;
            _textToRead = string.Empty;
            _nextWordIndex = 0;
            _isReadingMath = false;
            _mathText = string.Empty;
            _mathBookmarkMap.Clear();

            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            // Newtonsoft returns null for the JSON literal null, which makes the method return
            // with the state cleared.
            var readMessage = JsonConvert.DeserializeObject<ReadResponseMessage>(message);
            if (readMessage != null)
            {
                _textToRead = readMessage.StringToSendToTTS;

                if (string.IsNullOrEmpty(_textToRead))
                {
                    return;
                }

                _readingLastTextOnPage = readMessage.IsLastTextOnPage;

                //Is this textToRead math?
                if (_textToRead.StartsWith(@"<kesmath>"))
                {
                    _isReadingMath = true;

                    //load the content into the XmlDocument
                    var doc = new XmlDocument();
                    // LoadXml needs well-formed XML with a single root, here the kesmath element,
                    // and throws XmlException otherwise.
                    doc.LoadXml(_textToRead);

                    //get the bookmarks and set the mark value
                    var bookmarks = doc.SelectNodes(@"kesmath/bookmark");

                    //map each bookmark
                    foreach(XmlNode bookmarkNode in bookmarks)
                    {
                        // The original value of each bookmark's first attribute is stored before
                        // it is overwritten. With three bookmarks marked "a", "b" and "c", the map
                        // becomes {1:"a", 2:"b", 3:"c"} and the XML marks become "1", "2" and "3".
                        var bookmark = bookmarkNode.Attributes.Item(0).Value;
                        var mark = _mathBookmarkMap.Count + 1;
                        _mathBookmarkMap.Add(mark, bookmark);

                        //now set the mark number inside of the xml
                        var attribute = bookmarkNode.Attributes.Item(0);
                        // Only an attribute actually named mark is renumbered, though its value
                        // was stored in the map either way.
                        if (attribute.Name.Equals(@"mark"))
                        {
                            attribute.Value = mark.ToString();
                        }
                    }

                    //Now that the MathBookmarkMap conttains the correct value we can
                    //assemble our textToRead
                    _markedText = @"<preFormattedSapi5/>" + doc.OuterXml.Replace(@"<kesmath>", string.Empty)
                                                    .Replace(@"</kesmath>", string.Empty);
                    // InnerText concatenates the XML's text nodes, giving the words the math word
                    // walk steps through.
                    _mathText = doc.InnerText;
                }
                else
                {
                    //it is possible to receive single punctuation from the ePub,
                    //however, this causes the TTS to throw a COM exception with a HRESULT of 0x900  Line 1 | 1 Missing Quote 
                    //so we will replace single punctuation with a blank
                    if ((_textToRead.Length == 1) && char.IsPunctuation(_textToRead, 0))
                    {
                        _textToRead = " ";
                    }

                    //there are some situations when we detect marks so is too fast, we are going to trigger 4 marks per word
                    //usually the first one is fire andd we capture 4 words as one
                    //THIS IS KIND OF A HUCK SINCE WE DON'T HAVE ACCESS TO THE TTS ENGINE
                    _insertMarks.RepeatLimit = 4;
                    // The repeat limit and first mark are set before the text, and MarkedText is
                    // read only after all three are set.
                    _insertMarks.FirstMark = 0;
                    _insertMarks.Ctltext  = _textToRead;

                    _markedText = _insertMarks.MarkedText;
                }

                // The placeholders are reordered: {1} is the plain text, {0} the newline and {2}
                // the marked text.
                SendDiagnosticMessage("TTR: {1}{0}MKT: {2}", Environment.NewLine, _textToRead, _markedText);

                //get the first bookmark setup
                BookmarkEvent(0);

                //SPEAK!
                _readingRef.Speak(_markedText);
            }
        }

        /// <summary>
        /// Stops reading first, then sends the size as a percentage string, so 105 is sent as
        /// setFontSize("105%").
        /// </summary>
        private async void SendSetFontSize(int fontSize)
        {
            StopReading();
            await EvaluateJavascriptFunction("setFontSize(\"{0}%\");", fontSize);
        }

        #endregion

        #region Public Methods
        
        /// <summary>
        /// Runs the one-time Cef setup and hides the placeholder label; while the label is still
        /// visible, LoadBook appends the loaded file name to it.
        /// </summary>
        public void PrepareForUse()
        {
            InitializeCef();
            _designerPlacementLabel.Visible = false;
        }

        /// <summary>
        /// Ignored until the current browser's main frame has loaded.
        /// </summary>
        public void ShowDevTools()
        {
            if(_browserIsReady)
            {
                _browser.ShowDevTools();
            }
        }

        /// <summary>
        /// Steps run in order: stop speech, rebuild the browser, wait until it is ready, delete the
        /// previous temp copy, copy the book under a new name, then give the page its path. The
        /// method returns once the path is sent, and the page reports LoadingComplete later.
        /// </summary>
        public async void LoadBook(string sourceFilePath)
        {
            Trace.TraceInformation("ReaderControl LoadBook Entry");
            StopTtsReadingInProgress();
            _readingStoppedManually = false;
            _currentSelectedText = string.Empty;

            //Each time we loadd a book we will re-initialize the CefBrowser
            //its seems to clean up some of the text spacing issues associated with
            //switching epub pages
            //First if the browser has been created remove it from the panel
            //deallocate it's resources
            if (_browser != null)
            {
                // The old browser is removed from the panel before it is disposed, and the field
                // is cleared so InitializeBrowser starts from a clean state.
                _viewPanel.Controls.Remove(_browser);
                _browser.Dispose();
                _browser = null;
            }

            //Now create a new instance
            InitializeBrowser();
            
            // Pumps the message loop every 100 ms so the browser can load on the UI thread; other
            // UI events, including reentrant calls into this control, can run while it waits.
            while (_browserIsReady == false)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(100);
            }

            //First clean up the temporary directory
            CleanUpTempDirectory();

            //Got to make a unique name to send to the KePubWebViewer
            var fName = GenerateUniqueFileName(Path.GetFileName(sourceFilePath));
            var dirName = Path.Combine(_readerControlRootDirectory,
                                      Settings.BOOK_PAGE_ROOT,
                                     Settings.BOOK_TEMP_DIRECTORY);

            if (!Directory.Exists(dirName))
            {
                Directory.CreateDirectory(dirName);
            }

            //Copy the file with the new name to the KePubViewer Temp directory
            var tempPath = Path.Combine(dirName, fName);

            // If a file already exists at the generated path, the copy is skipped and that file is
            // used; File.Copy throws if the source is missing.
            if (!File.Exists(tempPath))
            {
                File.Copy(sourceFilePath, tempPath);
            }

            //Save for cleanup later
            _loadedFileName = fName;

            SendDiagnosticMessage("Loading book {0} ... ", fName);
            if (_designerPlacementLabel.Visible)
            {
                _designerPlacementLabel.Text += @" " + _loadedFileName;
            }
            // The path is relative: the temp directory name and the unique file name joined with a
            // forward slash.
            await EvaluateJavascriptFunction("setBooksURL(\"{0}/{1}\");", Settings.BOOK_TEMP_DIRECTORY, fName);
        }

        /// <summary>
        /// Clears the manual-stop flag so the next SpeechStoppedEvent is not mistaken for a user
        /// stop; the continuous page-turn path also re-enters here.
        /// </summary>
        public void Read()
        {
            _readingStoppedManually = false;
            Read(false);
        }
        /// <summary>
        /// In text mode the mark position is only logged; each call advances one word from
        /// _nextWordIndex. ProcessStringToReadMessage calls it with 0 before speaking so the first
        /// word is highlighted at once. The highlight script is sent without waiting.
        /// </summary>
        public void BookmarkEvent(int markPosition)
        {
            if (_isReadingMath)
            {
                MathBookmarkEvent(markPosition);
                return;
            }

            if (Utilities.GetNextWord(_textToRead, _nextWordIndex, out var wordStart, out var wordEnd, out _nextWordIndex))
            {
                EvaluateJavascriptFunction("reader.onWordStart({0}, {1});", wordStart, wordEnd);
            }
            SendDiagnosticMessage("Mrk: {1}{0}StartIdx: {2} EndIdx: {3}  NextWrdIdx: {4}", Environment.NewLine, markPosition, wordStart, wordEnd, _nextWordIndex);
            
            // Uses the same word bounds that were sent to the page for highlighting.
            GenerateMagnifierWordEvent(_isReadingMath ? _mathText : _textToRead, wordStart, wordEnd);
        }
       
        /// <summary>
        /// Math marks are numbered from 1, so the initial call with 0 finds no entry and does
        /// nothing. Each matched mark sends two highlight scripts without waiting and advances the
        /// math word walk by one word, whatever the mark number.
        /// </summary>
        private void MathBookmarkEvent(int markPosition)
        {
            //try and pull out the bookmark string
            if (_mathBookmarkMap.TryGetValue(markPosition, out var bookmark))
            {
                EvaluateJavascriptFunction("reader.highlightMathUnit('{0}')", bookmark);
                EvaluateJavascriptFunction("reader.highlightMathWord('{0}');", bookmark);

                Utilities.GetNextWord(_mathText, _nextWordIndex, out var wordStart, out var wordEnd, out _nextWordIndex);
                SendDiagnosticMessage($"MATH-Bookmark  Mrk: {markPosition}{Environment.NewLine}StartIdx: {wordStart} EndIdx: {wordEnd}  NextWrdIdx: {_nextWordIndex}");

                GenerateMagnifierWordEvent(_mathText, wordStart, wordEnd);
            }
        }
        
        /// <summary>
        /// Sets the flag before silencing speech so a later SpeechStoppedEvent treats the end as
        /// manual; navigation, font and settings changes all go through here.
        /// </summary>
        public async void StopReading()
        {
            _readingStoppedManually = true;
            StopTtsReadingInProgress();
            await EvaluateJavascriptFunction("pauseReading();");
        }

        public bool IsReading()
        {
            return (_readingRef != null) && _readingRef.IsSpeaking();
        }

        public string GetCurrentlySelectedText()
        {
            return _currentSelectedText.Trim();
        }

        /// <summary>
        /// Returns the first whitespace-delimited token of the trimmed selection, so "  hello world
        /// " gives "hello".
        /// </summary>
        public string GetCurrentlySelectedWord()
        {
            var rVal = GetCurrentlySelectedText();

            if (rVal.Any(char.IsWhiteSpace))
            {
                rVal = rVal.Substring(0, rVal.TakeWhile(c => !char.IsWhiteSpace(c)).Count());
            }

            return rVal;
        }

        /// <summary>
        /// The first script is sent without waiting; the second is awaited synchronously through
        /// Task.Result, which blocks the calling thread until the page answers.
        /// </summary>
        public string GetAllText()
        {
            EvaluateJavascriptFunction("getAllTextFromSpine();");

            //the result is in the Result.Result
            var allTextTask = EvaluateJavascriptFunction("getAllText();");
            return allTextTask.Result.Result.ToString();
        }

        /// <summary>
        /// Blocks on the page's answer; a null result becomes an empty JSON string. When exactly
        /// one chapter comes back, its data is replaced with the title "All Text" and the full text
        /// from GetAllText.
        /// </summary>
        public List<ChapterData> GetAllTextByChapter()
        {
            var allTextByChapterTask = EvaluateJavascriptFunction(@"getAllTextByChapter()");

            var json = allTextByChapterTask.Result.Result != null
                ? allTextByChapterTask.Result.Result.ToString()
                : string.Empty;

            _audioFileDataManager = new AudioFileDataManager(json);
            var rVal = _audioFileDataManager.GetChapterData();

            if (rVal.Count == 1)
            {
                var allText = GetAllText();
                rVal[0].ResetData(@"All Text", allText);

            }
            return rVal;
        }

        /// <summary>
        /// Stops first, then asks the page to move forward by the current reading unit, whose
        /// description is inserted unquoted.
        /// </summary>
        public async void FastFoward()
        {
            StopReading();
            await EvaluateJavascriptFunction("reader.fastForward({0});", _currentReadingUnit.GetDescription());
        }

        public async void Rewind()
        {
            StopReading();
            await EvaluateJavascriptFunction("reader.rewind({0});", _currentReadingUnit.GetDescription());
        }

        public async void NextPage()
        {
            StopReading();
            await EvaluateJavascriptFunction("goNextPage();");
        }
        public async void PreviousPage()
        {
            StopReading();
            await EvaluateJavascriptFunction("goPreviousPage();");
        }

        /// <summary>
        /// There is no upper limit here, unlike SetFontSize's range.
        /// </summary>
        public void IncreaseFontSize()
        {
            _currentFontSize += _fontDelta;
            SendSetFontSize(_currentFontSize);
        }

        /// <summary>
        /// Reaching zero or below stores 0 and sends nothing: from 5, one step gives 0, which is
        /// not sent, and the next increase sends 5.
        /// </summary>
        public void DecreaseFontSize()
        {
            _currentFontSize -= _fontDelta;
            if (_currentFontSize <= 0)
            {
                _currentFontSize = 0;
                return;
            }
            SendSetFontSize(_currentFontSize);
        }

        /// <summary>
        /// Values outside 30 to 500, inclusive, are ignored without any message.
        /// </summary>
        public void SetFontSize(int newSize)
        {
            if ((newSize < 30) || (newSize > 500))
            {
                return;
            }

            _currentFontSize = newSize;
            SendSetFontSize(_currentFontSize);
        }

        public void DefaultFontSize()
        {
            _currentFontSize = 100;
            SendSetFontSize(_currentFontSize);
        }

        /// <summary>
        /// Stops reading, stores the options, then pushes them; if the browser is not ready the
        /// push is skipped, but the stored values are sent on the next LoadingComplete.
        /// </summary>
        public void UpdateMathReadingSettings(MathReadingVerbosity mathVerbosity, MathReadingStyle mathStyle)
        {
            SendDiagnosticMessage("Setting math verbosity to {0} style to {1} ", mathVerbosity.GetDescription(),
                                  mathStyle.GetDescription());
            StopReading();
            _mathReadingVerbosity = mathVerbosity;
            _mathReadingStyle = mathStyle;
            SetMathPreferences();
        }
        
        /// <summary>
        /// Stores the mode and resends all reading parameters; the stored mode also decides how
        /// SpeechStoppedEvent continues.
        /// </summary>
        public void UpdateReadingMode(ReadingMode mode)
        {
            SendDiagnosticMessage("Setting reading mode to {0}", mode.GetDescription());
            StopReading();
            _currentReadingMode = mode;
            SetReadingParameters();
        }

        public void UpdateReadingUnit(ReadingUnit unit)
        {
            SendDiagnosticMessage("Setting reading unit to {0}", unit.GetDescription());
            StopReading();
            _currentReadingUnit = unit;
            SetReadingParameters();
        }

        /// <summary>
        /// Stores the colours so later Read calls reapply them, sends them to the page with the
        /// unit colour first, then resends the reading parameters.
        /// </summary>
        public async void UpdateHighlightColors(string wordHighlightColor, string unitHighlightColor)
        {
            SendDiagnosticMessage("Setting highlight colors to Word: {0} Unit: {1}", wordHighlightColor,
                unitHighlightColor);

            StopReading();
            _wordHighlightColor = wordHighlightColor;
            _unitHighlightColor = unitHighlightColor;
            await EvaluateJavascriptFunction("changeDualHighlightColor('#{0}', '#{1}');", unitHighlightColor, wordHighlightColor);
            SetReadingParameters();
        }

        /// <summary>
        /// Converts each integer colour through Utilities.TranslateColorValueToRGB and passes the
        /// resulting strings to the string overload.
        /// </summary>
        public void UpdateHighlightColors(int wordHighlightColor, int unitHighlightColor)
        {
            var wHlt = Utilities.TranslateColorValueToRGB(wordHighlightColor);
            var uHlt = Utilities.TranslateColorValueToRGB(unitHighlightColor);
            UpdateHighlightColors(wHlt, uHlt);
        }

        /// <summary>
        /// The order of checks matters. A manual stop clears the flag and raises ReadingStopped.
        /// The last text on a page in continuous mode turns the page and reads again, or raises
        /// ReadingStopped if the page cannot turn. Other text continues on the same page in
        /// continuous mode, and otherwise stops and raises ReadingStopped.
        /// </summary>
        public void SpeechStoppedEvent()
        {
            SendDiagnosticMessage("SpeechStoppedEvent - readingLastTextOnPage: {0} readingStoppedManually: {1}", _readingLastTextOnPage, _readingStoppedManually);
            var fireReadingStoppedEvent = false;

            if (_readingStoppedManually)
            {
                SendDiagnosticMessage("Resetting readingStoppedManually flag");
                _readingStoppedManually = false;
                fireReadingStoppedEvent = true;
            }
            else if (_readingLastTextOnPage)
            {
                // StopReading sets the manual flag here; in continuous mode the following Read
                // call clears it again.
                StopReading();

                // In non-continuous mode this branch raises no ReadingStopped event.
                if (_currentReadingMode == ReadingMode.CONTINUOUS)
                {
                    //this is a continous reading mode so attempt to advance to the next page.
                    EvaluateJavascriptFunction(@"goNextPage();")
                    .ContinueWith((t) =>
                    {
                        // Success reflects the page-turn script evaluation. The continuation is
                        // not bound to the UI thread, which is why the failure path marshals its
                        // event.
                        if (t.Result.Success)
                        {
                            Read();
                        }
                        else
                        {
                            _readingLastTextOnPage = false;
                            this.InvokeOnUiThreadIfRequired(() => OnReadingStopped(EventArgs.Empty));
                        }
                    });
                }
            }
            else
            {
                if (_currentReadingMode == ReadingMode.CONTINUOUS)
                {
                    // Continues with the next text on the same page without reapplying highlight
                    // colours.
                    Read(true);
                }
                else
                {
                    StopReading();
                    fireReadingStoppedEvent = true;
                }
            }

            if (fireReadingStoppedEvent)
            {
                OnReadingStopped(EventArgs.Empty);
            }
        }

        #endregion

        #region Browser Event Handling

        /// <summary>
        /// Starts the background search for the Chrome widget handle, then moves focus to the
        /// browser on the UI thread.
        /// </summary>
        private void OnIsBrowserInitializedChanged(object sender, EventArgs e)
        {
            SendDiagnosticMessage("OnIsBrowserInitializedChanged EVENT");

            var browser = (ChromiumWebBrowser)sender;
            SetupChromeWidgetMessageInterceptor();

            // Have to ensure focus is set from the Main UI thread, Invoke onto it.
            this.InvokeOnUiThreadIfRequired(() =>
            {
                browser.Focus();
            });
        }

        private void OnBrowserConsoleMessage(object sender, ConsoleMessageEventArgs args)
        {
            SendDiagnosticMessage("Line: {0}, Source: {1}, Message: {2}", args.Line, args.Source, args.Message);
        }

        private void OnBrowserStatusMessage(object sender, StatusMessageEventArgs args)
        {
            SendDiagnosticMessage("OnBrowserStatusMessage received");
        }

        private void OnLoadingStateChanged(object sender, LoadingStateChangedEventArgs args)
        {
            SendDiagnosticMessage("OnLoadingStateChanged received");
        }

        private void OnBrowserTitleChanged(object sender, TitleChangedEventArgs args)
        {
            // Mirrors the page title into the control's Text on the UI thread.
            this.InvokeOnUiThreadIfRequired(() => Text = args.Title);
        }

        /// <summary>
        /// A null message is ignored. Each recognised message type returns from inside the switch,
        /// so the final diagnostic is reached only when the message cannot be converted to
        /// JavascriptMessageData.
        /// </summary>
        private void OnBrowserJavascriptMessageReceived(object sender, JavascriptMessageReceivedEventArgs e)
        {
            if( e.Message == null)
            {
                return;
            }

            var jsMsg = e.ConvertMessageTo<JavascriptMessageData>();
            if(jsMsg != null)
            {
                switch (jsMsg.MsgType)
                {
                    case MessageType.LoadingComplete:
                        SendDiagnosticMessage("jsMsg: Loading complete - setting reading parameters.");
                        // Once the page finishes loading a book, the stored reading and math
                        // settings are pushed, so settings changed while no browser was ready take
                        // effect here.
                        SetReadingParameters();

                        SendDiagnosticMessage("jsMsg: Loading complete - setting math reading parameters.");
                        SetMathPreferences();
                        return;

                    case MessageType.ReadingStopped:
                        SendDiagnosticMessage("jsMsg: Reading stopped - setting controls.");
                        HandleReadingStoppedMessage();
                        return;

                    case MessageType.StringToRead:
                        var readMsg = jsMsg.Message;
                        SendDiagnosticMessage("jsMsg: String To Read Message -'{0}'", readMsg);
                        ProcessStringToReadMessage(readMsg);
                        return;

                    case MessageType.NewSelectionDetected:
                        _currentSelectedText = jsMsg.Message;
                        SendDiagnosticMessage($"jsMsg: Current Selected Text: {_currentSelectedText}");
                        return;

                    default:
                        SendDiagnosticMessage($"jsMsg type [{jsMsg.MsgType}] msg : {jsMsg.Message}");
                        return;
                }
            }

            SendDiagnosticMessage("JavascriptMessageReceived: {0}",e.Message);
        }
        #endregion

        #region Browser Lifespan Callbacks and handlers

        /// <summary>
        /// A background task repeatedly invokes onto the browser's UI thread until the widget
        /// handle is found, sleeping 10 ms on that thread after each miss. Any exception, such as
        /// the browser being disposed, ends the search silently.
        /// </summary>
        private void SetupChromeWidgetMessageInterceptor()
        {
             Task.Factory.StartNew(() =>
            {
                try
                {
                    var browser = _browser;
                    var foundWidget = false;

                    while (!foundWidget)
                    {
                        
                        browser.Invoke(new Action(()=>{

                            if (ChromeWidgetHandleFinder.TryFindHandle(browser, out var handle))
                            {
                                foundWidget = true;
                                _chromeWidgetMessageInterceptor = new ChromeWidgetMessageInterceptor(handle);
                                return;
                            }

                            System.Threading.Thread.Sleep(10);
                        }));
                    }
                    
                }
                catch
                {
                }
            });
        }
        #endregion
    }
}
