namespace KePubReaderControl
{
    /// <summary>
    /// One chapter of the book: its title and its whole text.
    /// </summary>
    public class ChapterData
    {
        public string Title { get; set; }
        public string Text { get; set; }

        public void ResetData(string title, string text)
        {
            Title = title;
            Text = text;
        }
    }
}
