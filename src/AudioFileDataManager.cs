using System.Collections.Generic;
using Newtonsoft.Json;

namespace KePubReaderControl
{
    /// <summary>
    /// Reads the viewer page's chapters JSON, an array of {"title": ..., "text": ...}.
    /// </summary>
    public class AudioFileDataManager
    {
        private readonly List<ChapterData> _chapters;

        public AudioFileDataManager(string json)
        {
            // Empty JSON deserializes to null, which gives an empty list.
            _chapters = JsonConvert.DeserializeObject<List<ChapterData>>(json) ?? new List<ChapterData>();
        }

        public List<ChapterData> GetChapterData()
        {
            return _chapters;
        }
    }
}
