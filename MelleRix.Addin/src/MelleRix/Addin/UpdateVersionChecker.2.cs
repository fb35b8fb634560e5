/*
 * Reads the "version" entry of a dictionary and returns it both as a Version and as display text.
 */
using System;
using System.Collections.Generic;

namespace MelleRix.Addin
{
    internal static class UpdateVersionChecker
    {
        public static bool TryReadLatestVersion(Dictionary<string, object> versionData, out Version latestVersion, out string latestVersionText)
        {
            latestVersion = null;
            latestVersionText = string.Empty;
            if (versionData == null) return false;

            object raw;
            if (!versionData.TryGetValue("version", out raw) || raw == null) return false;

            latestVersionText = raw.ToString().Trim();
            if (latestVersionText.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                latestVersionText = latestVersionText.Substring(1);

            // For example, v2.3.1-beta+7 keeps the text 2.3.1-beta+7 but parses only 2.3.1. A
            // failed parse, such as a bare 2, which Version rejects, clears the text.
            int cutAt = latestVersionText.IndexOfAny(new char[] { '-', '+' });
            string numeric = cutAt >= 0 ? latestVersionText.Substring(0, cutAt) : latestVersionText;

            if (!Version.TryParse(numeric, out latestVersion))
            {
                latestVersionText = string.Empty;
                return false;
            }

            return true;
        }

    }
}
