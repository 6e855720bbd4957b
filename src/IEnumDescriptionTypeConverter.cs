/*
 * Four enums whose members carry DescriptionAttribute texts, and an extension method that reads a
 * value's text back by reflection.
 */
using System;
using System.ComponentModel;

namespace KePubReaderControl
{
    public enum ReadingMode
    {

        /// <summary>
        /// Texts here repeat the type and member name: GetDescription on ReadingMode.CONTINUOUS
        /// gives "ReadingMode.CONTINUOUS".
        /// </summary>
        [Description("ReadingMode.SELF_PACED")]
        SELF_PACED,

        [Description("ReadingMode.CONTINUOUS")]
        CONTINUOUS,

        [Description("ReadingMode.WORD_BY_WORD")]
        WORD_BY_WORD

    }

    public enum MathReadingStyle
    {
        /// <summary>
        /// Texts here differ from the member names in letter case, so CLEARSPEAK gives
        /// "ClearSpeak".
        /// </summary>
        [Description("ClearSpeak")]
        CLEARSPEAK,

        [Description("SimpleSpeak")]
        SIMPLESPEAK
    }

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

    public static class EnumDescriptionExtensions
    {
        /// <summary>
        /// Gives the [Description] text of an enum value, or its name where it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            // The field is looked up by the name ToString returns, so the value must map to a
            // declared member name.
            var field = value.GetType().GetField(value.ToString());
            var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute?.Description ?? value.ToString();
        }
    }
}
