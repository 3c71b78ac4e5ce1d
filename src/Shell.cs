using System; using System.Collections.Generic;
namespace MyCapture {
    // SKELETON — replaced by the Shell helper
    internal static class Shell {
        public static void SetProcessId(string id) { }
        public static bool ToRecycleBin(string path) { return false; }
        public static string DataDir() { return ""; }
        public static int EnsureShortcuts(string exe, bool force) { return 0; }
        public static bool DesktopLinksExist() { return false; }
        public static List<string> OurLinks() { return new List<string>(); }
        public static string OldLinkDir() { return ""; }
        public static string IconPath(bool desk) { return ""; }
        public static void SetJumpLists(string exe) { }
        public static void DeleteJumpLists() { }
    }
}
