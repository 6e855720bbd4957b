using System.ComponentModel;

namespace KePubReaderControl
{
    /// <summary>
    /// Description strings are kept as written, either as prefixed keys or as bare names.
    /// </summary>
    public enum ReadingMode
    {

        [Description("ReadingMode.SELF_PACED")]
        SELF_PACED,

        [Description("ReadingMode.CONTINUOUS")]
        CONTINUOUS,

        [Description("ReadingMode.WORD_BY_WORD")]
        WORD_BY_WORD

    }

    /// <summary>
    /// These descriptions are the display names ClearSpeak and SimpleSpeak.
    /// </summary>
    public enum MathReadingStyle
    {
        [Description("ClearSpeak")]
        CLEARSPEAK,

        [Description("SimpleSpeak")]
        SIMPLESPEAK
    }

    /// <summary>
    /// Members keep their declaration order, running from most to least detailed.
    /// </summary>
    public enum MathReadingVerbosity
    {
        [Description("Verbose")]
        VERBOSE,

        [Description("Medium")]
        MEDIUM,

        [Description("Terse")]
        TERSE
    }

    public enum ReadingUnit
    {
        [Description("ReadingUnit.WORD")]
        WORD,

        [Description("ReadingUnit.SENTENCE")]
        SENTENCE,

        [Description("ReadingUnit.PARAGRAPH")]
        PARAGRAPH
    }
}
