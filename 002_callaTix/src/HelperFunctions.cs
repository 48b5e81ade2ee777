/*
 * Process-wide helpers: a case-insensitive check of a name against a fixed list of blocked file
 * extensions, and a user name that is looked up from Delegates on first read and then cached. The
 * cache and the echo flag are static, so every caller shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace callaTix
{
    public static class HelperFunctions
    {
        private static string _userName = "";
        public static List<string> extensionsList = new List<string> { ".cmd", ".dll", ".ocx", ".pwl", ".exe",
                                                    ".com", ".bat", ".pif", ".vbs", ".js", ".pwl", ".cpl",
                                                    ".csh", ".msi", ".reg", ".jar", ".ndkbb", ".ndthr",
                                                    ".ndcal", ".nddis", ".ndfld", ".ndflt", ".ndnod",
                                                    ".ndsq", ".ndws"};

        /// <summary>
        /// Endings are compared ignoring case, so "report.EXE" matches ".exe" and returns true,
        /// while a name ending in "exe" with no dot does not match.
        /// </summary>
        public static bool EndsInProhibitedExtension(String value) => extensionsList.Any(suffix => value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

        public static void StoreUserName(string userName) => _userName = userName;

        public static string GetUserName() {
            // An empty or null cache, whether never filled, set empty by StoreUserName or left
            // empty by a failed lookup, triggers another lookup on the next call.
            if(string.IsNullOrEmpty(_userName)) { //If we have not yet cached the username, go ahead and do so...
                try {
                    StoreUserName(Delegates.GetStoredMileVioUserId());
                } catch(Exception e){
                    Serilog.Log.Error("mileVio GetUserName from storage error " + e.ToString());
                }
            }

            return _userName;
        }

        /// <summary>
        /// Evaluated once, when the class is first initialized; later calls do not reread
        /// Delegates.Echoing.
        /// </summary>
        public static bool echo = Delegates.Echoing();

    }
}
