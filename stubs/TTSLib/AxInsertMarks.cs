// Stand-in for the COM speech library's mark inserter (AxTTSLib.AxInsertMarks): plain .NET, no COM.
using System.Text.RegularExpressions;

namespace AxTTSLib
{
    public class AxInsertMarks
    {
        public int RepeatLimit { get; set; }
        public int FirstMark { get; set; }
        public string Ctltext { get; set; }

        /// <summary>
        /// Ctltext with a bookmark before each word after the first, numbered on from FirstMark.
        /// </summary>
        public string MarkedText
        {
            get
            {
                var mark = FirstMark;
                return Regex.Replace(Ctltext ?? string.Empty, @"(?<=\s)(?=\S)", m => $"<bookmark mark=\"{++mark}\"/>");
            }
        }
    }
}
