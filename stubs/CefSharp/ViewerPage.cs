// Stand-in for the epub viewer page (epubViewer.html) that the port-8080 server serves: only the
// functions ReaderControl calls, each answered from the book that setBooksURL fetched.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using CefSharp.WinForms;
using Newtonsoft.Json;

namespace CefSharp
{
    internal class ViewerPage
    {
        private const int StringToRead = 2;
        private const int LoadingComplete = 3;

        private static readonly string[] FunctionsWithoutResult =
        {
            "setJSONPrefs", "changeDualHighlightColor", "pauseReading", "getAllTextFromSpine", "setFontSize",
            "reader.onWordStart", "reader.highlightMathUnit", "reader.highlightMathWord"
        };

        private readonly ChromiumWebBrowser _browser;
        private List<Chapter> _chapters = new List<Chapter>();
        private string _readingUnit = "SENTENCE";
        private int _page;
        private int _unitIndex;

        public ViewerPage(ChromiumWebBrowser browser)
        {
            _browser = browser;
        }

        public JavascriptResponse Evaluate(string script)
        {
            var call = Regex.Match(script, @"^\s*([\w.]+)\((.*)\);?\s*$", RegexOptions.Singleline);
            var function = call.Groups[1].Value;
            var args = call.Groups[2].Value;
            switch (function)
            {
                case "setBooksURL":
                    LoadBook(Regex.Match(args, "\"(.*)\"").Groups[1].Value);
                    break;
                case "setReadingParams":
                    _readingUnit = Regex.Match(args, @"ReadingUnit\.(\w+)").Groups[1].Value;
                    _unitIndex = 0;
                    break;
                case "calculateAndStartReading":
                    PostCurrentUnit();
                    break;
                case "continueReadingTextOnSamepage":
                    _unitIndex++;
                    PostCurrentUnit();
                    break;
                case "reader.fastForward":
                    _unitIndex = Math.Min(_unitIndex + 1, Math.Max(Units().Count - 1, 0));
                    break;
                case "reader.rewind":
                    _unitIndex = Math.Max(_unitIndex - 1, 0);
                    break;
                case "goNextPage":
                    return TurnPage(1);
                case "goPreviousPage":
                    return TurnPage(-1);
                case "getAllText":
                    return Answer(string.Join("\n", _chapters.Select(c => c.Text)));
                case "getAllTextByChapter":
                    return Answer(JsonConvert.SerializeObject(_chapters.Select(c => new { title = c.Title, text = c.Text })));
                default:
                    if (!FunctionsWithoutResult.Contains(function))
                    {
                        return new JavascriptResponse { Message = $"Uncaught ReferenceError: {function} is not defined" };
                    }
                    break;
            }
            return Answer(null);
        }

        private static JavascriptResponse Answer(object result)
        {
            return new JavascriptResponse { Result = result, Success = true };
        }

        private JavascriptResponse TurnPage(int step)
        {
            if (_page + step < 0 || _page + step >= _chapters.Count)
            {
                return new JavascriptResponse { Message = "There is no page to turn to." };
            }
            _page += step;
            _unitIndex = 0;
            return Answer(null);
        }

        /// <summary>
        /// The current page split by the reading unit: words, sentences or paragraphs.
        /// </summary>
        private List<string> Units()
        {
            if (_page >= _chapters.Count)
            {
                return new List<string>();
            }
            var separator = _readingUnit == "WORD" ? @"\s+" : _readingUnit == "SENTENCE" ? @"(?<=[.!?])\s+" : @"\n";
            return _chapters[_page].Paragraphs.SelectMany(p => Regex.Split(p, separator)).Where(u => u.Length > 0).ToList();
        }

        private void PostCurrentUnit()
        {
            var units = Units();
            if (_unitIndex >= units.Count)
            {
                return;
            }
            var reply = new { IsLastTextOnPage = _unitIndex == units.Count - 1, StringToSendToTTS = units[_unitIndex] };
            _browser.PostMessage(new { MsgType = StringToRead, Message = JsonConvert.SerializeObject(reply) });
        }

        /// <summary>
        /// Fetches the epub relative to the page's address and makes one page of each spine item.
        /// </summary>
        private void LoadBook(string url)
        {
            byte[] book;
            using (var client = new WebClient())
            {
                book = client.DownloadData(new Uri(new Uri(_browser.Address), url));
            }

            using (var zip = new ZipArchive(new MemoryStream(book)))
            {
                var opfPath = ReadXml(zip, "META-INF/container.xml").GetElementsByTagName("rootfile", "*")
                    .Cast<XmlElement>().First().GetAttribute("full-path");
                var opfFolder = opfPath.Substring(0, opfPath.LastIndexOf('/') + 1);
                var opf = ReadXml(zip, opfPath);
                var hrefs = opf.GetElementsByTagName("item", "*").Cast<XmlElement>()
                    .ToDictionary(item => item.GetAttribute("id"), item => item.GetAttribute("href"));
                _chapters = opf.GetElementsByTagName("itemref", "*").Cast<XmlElement>()
                    .Select(itemref => new Chapter(ReadXml(zip, opfFolder + hrefs[itemref.GetAttribute("idref")])))
                    .ToList();
            }

            _page = 0;
            _unitIndex = 0;
            _browser.PostMessage(new { MsgType = LoadingComplete, Message = string.Empty });
        }

        private static XmlDocument ReadXml(ZipArchive zip, string path)
        {
            var doc = new XmlDocument { XmlResolver = null };
            using (var stream = zip.GetEntry(path).Open())
            {
                doc.Load(stream);
            }
            return doc;
        }

        private class Chapter
        {
            public Chapter(XmlDocument xhtml)
            {
                Title = xhtml.GetElementsByTagName("title", "*").Cast<XmlNode>().FirstOrDefault()?.InnerText.Trim();
                Paragraphs = xhtml.GetElementsByTagName("*").Cast<XmlElement>()
                    .Where(e => Regex.IsMatch(e.LocalName, "^(h[1-6]|p|li)$"))
                    .Select(e => Regex.Replace(e.InnerText, @"\s+", " ").Trim())
                    .Where(p => p.Length > 0).ToList();
            }

            public string Title { get; }
            public List<string> Paragraphs { get; }
            public string Text => string.Join("\n", Paragraphs);
        }
    }
}
