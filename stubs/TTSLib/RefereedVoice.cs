// Stand-in for the COM speech engine's voice (TTSLib.RefereedVoice): no audio. Speaking raises one
// Bookmark event for each <bookmark mark="N"/> in the text, in order, then SpeechStopped, on the UI
// thread by a WinForms timer, a short tick apart.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TTSLib
{
    public class RefereedVoice
    {
        private readonly Timer _timer = new Timer { Interval = 20 };
        private readonly object _lock = new object();
        private Queue<int> _marks = new Queue<int>();
        private bool _speaking;

        public event Action<int> Bookmark;
        public event Action SpeechStopped;

        public RefereedVoice()
        {
            _timer.Tick += OnTick;
        }

        public void Speak(string text)
        {
            var marks = Regex.Matches(text ?? string.Empty, "<bookmark mark=\"(\\d+)\"\\s*/>")
                             .Cast<Match>().Select(m => int.Parse(m.Groups[1].Value));
            lock (_lock)
            {
                _marks = new Queue<int>(marks);
                _speaking = true;
            }
            _timer.Start();
        }

        public bool IsSpeaking()
        {
            lock (_lock)
            {
                return _speaking;
            }
        }

        public void ShutUpAll()
        {
            lock (_lock)
            {
                _marks.Clear();
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            int mark;
            lock (_lock)
            {
                if (_marks.Count > 0)
                {
                    mark = _marks.Dequeue();
                }
                else
                {
                    _speaking = false;
                    _timer.Stop();
                    mark = -1;
                }
            }

            if (mark < 0)
            {
                SpeechStopped?.Invoke();
            }
            else
            {
                Bookmark?.Invoke(mark);
            }
        }
    }
}
