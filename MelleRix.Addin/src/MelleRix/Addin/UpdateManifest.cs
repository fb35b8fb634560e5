/*
 * Holds the fields of a manifest that UpdateManifestVerifier accepted: the parsed version, its
 * text, the URL and the uppercase SHA-256.
 */
using System;

namespace MelleRix.Addin
{
    internal sealed class UpdateManifest
    {
        public Version Version { get; set; }
        public string VersionText { get; set; }
        public string UpdateUrl { get; set; }
        public string Sha256 { get; set; }
    }
}
