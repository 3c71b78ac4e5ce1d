/*
 * Holds the program's fixed name, version, capture limits and the executable name prefixes, and
 * checks whether a file name, or any text, refers to one of those prefixes.
 */
using System;

namespace MyCapture
{
    // 프로그램 이름·버전과 실행 파일 이름 판별
    internal static class AppInfo
    {
        public const string Name = "나의 캡처";
        public const string Version = "2.0.3";
        public const string Title = "나의 캡처 v2.0.3";
        public const string ReceiverTitle = "RalmeLor_MyCapture_Receiver_v1";
        public const string Scheme = "myallcap";
        public const int MaxPixels = 40000000;
        public const int MaxHeight = 30000;
        public const int SafetyPages = 600;

        public static readonly string[] ExePrefixes = { "나의 캡처 v", "마이캡처_v" };

        // "나의 캡처 v2.0.3" 처럼 접두어 뒤에 버전이 붙은 이름인지
        public static bool IsOurName(string nameNoExt, out Version v)
        {
            // Prefixes are tried in order, ignoring case; a name passes only if the rest after the
            // prefix parses as a Version, e.g. "마이캡처_v1.2" gives 1.2. A failed parse leaves v
            // null.
            v = null;
            foreach (string prefix in ExePrefixes)
            {
                if (nameNoExt != null && nameNoExt.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && System.Version.TryParse(nameNoExt.Substring(prefix.Length), out v))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike IsOurName, the prefix may sit anywhere in the text and needs no version after it;
        /// null gives false.
        /// </summary>
        public static bool MentionsOurExe(string s)
        {
            if (s == null) return false;
            foreach (string prefix in ExePrefixes)
                if (s.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
