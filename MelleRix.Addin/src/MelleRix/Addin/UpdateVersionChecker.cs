/*
 * Reads the 'version' entry of parsed update data into a Version that can be compared. It returns
 * false, with a null Version and empty text, when the entry is missing, null or unparsable.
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
            if (versionData == null)
            {
                return false;
            }

            object rawVersion;
            if (!versionData.TryGetValue("version", out rawVersion) || rawVersion == null)
            {
                return false;
            }

            latestVersionText = rawVersion.ToString().Trim();
            if (latestVersionText.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                latestVersionText = latestVersionText.Substring(1);
            }

            // For example, ' v2.1.0-beta+7 ' becomes the text '2.1.0-beta+7' after trimming and
            // dropping the v, and only '2.1.0', cut at the first '-' or '+', is parsed.
            int suffixIndex = latestVersionText.IndexOfAny(new char[] { '-', '+' });
            string comparableVersion = suffixIndex >= 0 ? latestVersionText.Substring(0, suffixIndex) : latestVersionText;
            if (!Version.TryParse(comparableVersion, out latestVersion))
            {
                // Clearing the text keeps a failed read from returning text without a Version.
                latestVersionText = string.Empty;
                return false;
            }

            return true;
        }
    }
}
