using System.Collections.Generic;

namespace BravaNex
{
    /// <summary>
    /// Manifest klienta na serveru (UOclient/manifest.json): soubory podle relativní cesty.
    /// </summary>
    public class ManifestRoot
    {
        public string ClientVersion { get; set; } = "";
        public Dictionary<string, ManifestFile> Files { get; set; } = new();
    }

    public class ManifestFile
    {
        public long Size { get; set; }      // bajty
        public string Hash { get; set; } = ""; // SHA-256, hex
    }

    /// <summary>
    /// Soubor, který je potřeba stáhnout (nový nebo změněný).
    /// </summary>
    public class UpdateItem
    {
        public bool Selected { get; set; }
        public string RelPath { get; set; } = "";
        public long Size { get; set; }
        public string Status { get; set; } = "";
    }
}
