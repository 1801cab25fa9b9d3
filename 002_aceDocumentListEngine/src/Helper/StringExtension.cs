using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ace.DocumentList.Engine.Helper
{
    /// <summary>
    /// String 형식에 대한 확장 메서드 모음
    /// </summary>
    public static class StringExtension
    {
        private static Regex _cleaner;
        private static HashSet<char> _invalidChars;
        private static Regex _similarFilterNameBuilder;
        private static Regex _similarFilterNameBuilderNoExtension;
        private static Regex _sequentialNumberParser;
        private static Regex _sequentialNumberParserNoExtension;
        private static Regex _sequentialNumberUpdater;
        private static Regex _sequentialNumberUpdaterNoExtension;

        static StringExtension()
        {
            // Characters not allowed in Windows file names; the HashSet gets the same string
            // without the brackets of the character class.
            string invalidCharsRegexPattern = "[*\\/\\\\|\":<>?]";

            _cleaner = new Regex(invalidCharsRegexPattern, RegexOptions.Compiled);
            _invalidChars = new HashSet<char>(invalidCharsRegexPattern.Trim('[', ']'));

            // All patterns run right-to-left, so the match is found at the last dot or at the end,
            // which is where the extension and the " (n)" suffix sit.
            _similarFilterNameBuilder = new Regex("( \\(\\d+\\))?\\.", RegexOptions.Compiled | RegexOptions.RightToLeft);
            _similarFilterNameBuilderNoExtension = new Regex("( \\(\\d+\\))?$", RegexOptions.Compiled | RegexOptions.RightToLeft);
            _sequentialNumberParser = new Regex("( \\((?<number>\\d+)\\))?\\.", RegexOptions.Compiled | RegexOptions.RightToLeft);
            _sequentialNumberParserNoExtension = new Regex("( \\((?<number>\\d+)\\))?$", RegexOptions.Compiled | RegexOptions.RightToLeft);
            _sequentialNumberUpdater = new Regex("( \\(\\d+\\))?\\.", RegexOptions.Compiled | RegexOptions.RightToLeft);
            _sequentialNumberUpdaterNoExtension = new Regex("( \\(\\d+\\))?$", RegexOptions.Compiled | RegexOptions.RightToLeft);
        }

        /// <summary>
        /// 문자열 중에 Windows 파일명에 허용되지 않는 문자가 포함되어 있을 경우, 다른 문자로 대체한다.
        /// </summary>
        /// <param name="name">대체할 문자열</param>
        /// <param name="replaceWith">대체에 사용할 문자열. 단, Windows 파일명에 허용되지 않는 문자를 포함할 수 없다.</param>
        /// <returns>대체된 문자열</returns>
        public static string ReplaceInvalidChars(this string name, string replaceWith)
        {
            if (replaceWith == null) { throw new ArgumentNullException("replaceWith"); }
            // replaceWith may not contain any character in the set.
            if (_invalidChars.Overlaps(replaceWith))
            {
                throw new ArgumentException(ace.DocumentList.Engine.Resources.Strings.ErrorStringContainsInvalidChars, "replaceWith");
            }

            // Null or empty input returns null, not the empty string.
            string retVal = null;
            if (!String.IsNullOrEmpty(name))
            {
                retVal = _cleaner.Replace(name, replaceWith);
            }

            return retVal;
        }

        /// <summary>
        /// 명칭에 포함된 seq.번호를 1로 변경한다.
        /// </summary>
        /// <param name="name">원본 Document명칭</param>
        /// <returns>변경된 명칭</returns>
        public static string GetSimilarFilterName(this string name)
        {
            if (String.IsNullOrEmpty(name)) { return name; }

            if (name.IndexOf('.') >= 0)
            {
                return _similarFilterNameBuilder.Replace(name, "%" + ".", 1);
            }
            else
            {
                return _similarFilterNameBuilderNoExtension.Replace(name, "%", 1);
            }
        }

        /// <summary>
        /// 명칭에 포함된 seq.번호를 반환한다.
        /// </summary>
        /// <param name="name">문자열</param>
        /// <returns>Integer</returns>
        public static int GetSequentialNumber(this string name)
        {
            int retVal = 0;
            if (!String.IsNullOrEmpty(name))
            {
                Match match = null;
                if (name.IndexOf('.') >= 0)
                {
                    match = _sequentialNumberParser.Match(name);
                }
                else
                {
                    match = _sequentialNumberParserNoExtension.Match(name);
                }

                if ((match != null) && match.Success)
                {
                    var group = match.Groups["number"];
                    if ((group != null) && group.Success)
                    {
                        var num = 0;
                        if (Int32.TryParse(group.Value, out num))
                        {
                            retVal = num;
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// 명칭의 seq.번호를 변경한다.
        /// </summary>
        /// <param name="name">문자열</param>
        /// <param name="number">seq.번호</param>
        /// <returns>String</returns>
        public static string UpdateSequentialNumber(this string name, int number)
        {
            if (String.IsNullOrEmpty(name)) { return name; }

            if (name.IndexOf('.') >= 0)
            {
                return _sequentialNumberUpdater.Replace(name, String.Format(" ({0}).", number), 1);
            }
            else
            {
                return _sequentialNumberUpdaterNoExtension.Replace(name, String.Format(" ({0})", number), 1);
            }
        }
    }
}
