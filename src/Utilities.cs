using System;

namespace KePubReaderControl
{
    public class Utilities
    {
        /// <summary>
        /// FIND THE START INDEX OF THE WORD AT OR AFTER THE SPECIFIED INDEX. IF ONLY SEPARATORS FOLLOW, THE WORD BEFORE THE INDEX IS USED.
        /// </summary>
        /// <param name="inStr">the string being read by the function</param>
        /// <param name="idxStart">the index where the search starts</param>
        /// <returns>returns the index of the first character of the word, or -1 if no word was found</returns>
        public static int GetWordStart(string inStr, int idxStart)
        {
            // An empty string makes idxStart become -1, then 0, and the backward search returns
            // -1.
            int length = inStr.Length;

            // Out-of-range indexes are clamped into 0..length-1 rather than rejected.
            if (idxStart >= length)
                idxStart = length - 1;

            if (idxStart < 0)
                idxStart = 0;

            // Skip forward over separators to the next non-separator character
            int i = idxStart;
            for (; i < length; i++)
            {
                char ch = inStr[i];
                if (ch != ' ' && ch != '　' && ch != '\t' && ch != '\n' && ch != '\r' && ch != '\f')
                    break;
            }

            // Only separators up to the end: search backward instead
            if (i >= length)
            {
                // Example: "ab  " from index 3 steps back to index 1, then to word start 0.
                i = idxStart;
                if (i < length)
                {
                    for (; i >= 0; i--)
                    {
                        char ch = inStr[i];
                        if (ch != ' ' && ch != '　' && ch != '\t' && ch != '\n' && ch != '\r' && ch != '\f')
                            break;
                    }
                }

                // Reached only when every character up to idxStart is a separator.
                if (i < 0 || i >= length)
                {
                    return -1;
                }
            }

            // Walk back to the first character of the word
            if (i <= idxStart)
            {
                for (; i >= 0; i--)
                {
                    char ch = inStr[i];
                    if (ch == ' ' || ch == '　' || ch == '\t' || ch == '\n' || ch == '\r' || ch == '\f')
                        break;
                }
                // The loop stops on a separator or at -1, so one step forward lands on the word's
                // first character.
                i++;
            }

            return i;
        }

        /// <summary>
        /// STARTING AT THE SPECIFIED START INDEX, FIND THE NEXT WORD (ACCORDING TO SPACES IN THE STRING) AND RETURN THE START INDEX, END INDEX, AND NEXT INDEX.
        /// </summary>
        /// <param name="targetString">the string being read by the function</param>
        /// <param name="startIndex">the start index of the search for the next word</param>
        /// <param name="wordStartIndex">out param, the index of the first character of the next word</param>
        /// <param name="wordEndIndex">out param, the index of the last character of the next word</param>
        /// <param name="nextWordIndex">out param, the index into the string where the word search stopped -- this can be used to pick up the next word search</param>
        /// <returns>returns TRUE is the next word has been found, FALSE if not</returns>
        public static bool GetNextWord(string targetString, int startIndex, out int wordStartIndex, out int wordEndIndex, out int nextWordIndex)
        {
            wordStartIndex = -1;
            wordEndIndex = -1;
            // When no word is found, nextWordIndex still reports where the scan stopped.
            nextWordIndex = startIndex;

            int stringLength = targetString.Length;

            if (startIndex < 0 || startIndex >= stringLength)
            {
                return false;
            }

            while (nextWordIndex < stringLength)
            {
                char currChar = targetString[nextWordIndex];
                if (currChar == ' ' || currChar == '　' || currChar == '\t' || currChar == '\n' || currChar == '\r' ||
                    currChar == '\f')
                {
                    // Separators before the first word character are skipped without ending the
                    // search.
                    if (wordStartIndex != -1)
                    {
                        wordEndIndex = nextWordIndex - 1;
                        break;
                    }
                }
                else
                {
                    if (wordStartIndex == -1)
                    {
                        wordStartIndex = nextWordIndex;
                    }
                }
                
                ++nextWordIndex;
            }

            if (wordStartIndex == -1)
                return false;
            // A word running to the end of the string has no trailing separator, so its end is the
            // last index.
            if (wordEndIndex == -1)
            {
                wordEndIndex = nextWordIndex - 1;
            }
            return true;
        }

        /// <summary>
        /// Reads the number as blue*65536 + green*256 + red; for example, 0x0000FF gives "FF0000".
        /// </summary>
        public static string TranslateColorValueToRGB(int colorValue)
        {
            int blue = colorValue / (256 * 256);
            int green = (colorValue - blue * 256 * 256) / 256;
            int red = colorValue - blue * 256 * 256 - green * 256;

            // Fails for negative values or values above 0xFFFFFF, where a byte falls outside
            // 0..255.
            if (blue < 0 || blue > 255 || green < 0 || green > 255 || red < 0 || red > 255)
                throw new ArgumentException("The provided value translated to RGB does not pass the value check.");

            return $"{red:X2}{green:X2}{blue:X2}";
        }
    }
}
