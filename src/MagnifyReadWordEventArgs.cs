using System;

namespace KePubReaderControl
{
    /// <summary>
    /// Carries the word being spoken, for a magnifier to show.
    /// </summary>
    public class MagnifyReadWordEventArgs : EventArgs
    {
        public string ReadWord { get; set; }
    }
}
