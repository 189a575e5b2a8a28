using System;

namespace SybeLix
{
    /// <summary>
    /// Class emulatating VFP String Functions.
    /// </summary>
    public class VFPStrings
    {
        /// <summary>
        /// Returns the position of the first occurrence of the character in a character string, beginning with the first character.
        /// </summary>
        /// <param name="cSearchFor">The search for.</param>
        /// <param name="cSearchIn">The search in.</param>
        public static int At(string cSearchFor, string cSearchIn)
        {
            return (cSearchIn.IndexOf(cSearchFor)+1);
        }

        /// <summary>
        /// Returns the position in the character expression of a specified occurrence of the specified character.
        /// </summary>
        /// <param name="cSearchFor">The search for.</param>
        /// <param name="cSearchIn">The search in.</param>
        /// <param name="nOccurence">The occurence to look for.</param>
        public static int At(string cSearchFor, string cSearchIn, int nOccurence)
        {
            return VFPStrings.__at(cSearchFor, cSearchIn, nOccurence, 1);
        }

        /// <summary>
        /// Ats the specified c search for.
        /// </summary>
        /// <param name="cSearchFor">The search for.</param>
        /// <param name="cSearchIn">The search in.</param>
        /// <param name="nOccurence">The occurence.</param>
        /// <param name="nMode">The mode.</param>
        /// <returns></returns>
        private static int __at(string cSearchFor, string cSearchIn, int nOccurence, int nMode)
        {
            int loopStopper = 0;
            int comparisonCount = 0;
            int position = 0;

            // Mode 1 searches forward from the start; any other value searches backward from the
            // end.
            if (nMode == 1) //character mode
            {
                position = 0;
            }
            else
            { //must be 2 which is binary mode in which
                position = cSearchIn.Length;
            }

            // Each pass resumes one character past the previous match, so overlapping matches are
            // counted. For example, "aa" is found twice in "aaa".
            for (loopStopper = 1; loopStopper <= nOccurence; loopStopper++) //assuming loopstopper is +ve it will never step backwards!
            {
                if (nMode == 1)
                { //character mode
                    position = cSearchIn.IndexOf(cSearchFor, position);
                }
                else
                { //must be 2 which is binary mode in which
                    position = cSearchIn.LastIndexOf(cSearchFor, position);
                }

                if (position < 0)
                { //no more occurences
                    break;
                }

                comparisonCount += 1;

                if (comparisonCount == nOccurence)
                {
                    // Positions are 1-based, and 0 means not found.
                    return position + 1; // Return the position that the desired instance of the string was found.
                }

                if (nMode == 1)
                { //character mode
                    position += 1;
                }
                else
                { //must be 2 which is binary mode
                    position += -1;
                }
            }

            return 0; // If no match found, return 0;
        }

        /// <summary>
        /// The count is delimiters plus one, so an empty string counts as one word. For example,
        /// "a;b;" counts as three.
        /// </summary>
        public static long GetWordCount(string cString, char cDelimiter)
        {
            int i = 0;
            long nMaxLength = cString.Length;
            long nWordCount = 1;

            for (i = 0; i < nMaxLength; i++)
                if (cString[i] == cDelimiter)
                    nWordCount++;

            return nWordCount;
        }

        public static string GetWordNum(string cString, int nWordPosition, char cDelimiter)
        {
            int startChar = 0;

            // Word positions are 1-based.
            if (nWordPosition == 1)
            {
                startChar = 0;
                int endChar = At(cDelimiter.ToString(), cString, nWordPosition);
                if (endChar == 0) return cString; // Wordposition '1' with no comma returns entire string.
                return cString.Substring(startChar, endChar - 1);
            }
            else if (nWordPosition == GetWordCount(cString, cDelimiter))
            {
                startChar = At(cDelimiter.ToString(), cString, nWordPosition - 1);
                return cString.Substring(startChar, cString.Length - startChar);
            }
            else
            {
                startChar = At(cDelimiter.ToString(), cString, nWordPosition - 1);
                int endChar = At(cDelimiter.ToString(), cString, nWordPosition);
                // At returns 1-based positions, so the start is already the index just past the
                // delimiter, and the length drops the closing delimiter. For example, for word 2
                // of "a;bc;d", startChar is 2, endChar is 5, and the result is "bc".
                return cString.Substring(startChar, endChar - 1 - startChar);
            }
        }

        /// <summary>
        /// Returns the number of times a character or other expression occurs in a string expression.
        /// </summary>
        /// <param name="tcChar">The character to look for</param>
        /// <param name="cExpression">The string to search.</param>
        /// <returns></returns>
        public static int Occurs(char tcChar, string cExpression)
        {
            int loopStopper = 0;
            int nCount = 0;

            for (loopStopper = 0; loopStopper < cExpression.Length; loopStopper++)
                if (cExpression[loopStopper] == tcChar)
                    nCount++;

            return nCount;
        }
    }
}
