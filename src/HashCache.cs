/*
 * Remembers each file's length, UTC last-write time and hash by relative path, so a caller can
 * skip rehashing a file that has not changed. Load reads the saved JSON file from the given
 * folder. It starts empty when that file is missing, unreadable or contains JSON null. TryMatch
 * checks a file on disk against a stored entry. Put and PutKnown change only the in-memory
 * dictionary, and nothing is persisted until Save rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json;

namespace BravaNex
{
    /// <summary>
    /// Pamatuje si pro každý soubor instalace délku, čas poslední změny (UTC) a SHA-256,
    /// aby se nezměněný soubor nemusel hashovat znovu. Ukládá se do instalační složky.
    /// </summary>
    public class HashCache
    {
        private const string CacheFile = ".mk_hashcache.json";

        private class Entry
        {
            public long Length { get; set; }
            public DateTime LastWriteUtc { get; set; }
            public string Hash { get; set; } = "";
        }

        private readonly string _path;
        /// <summary>
        /// Keys are relative paths exactly as callers pass them, compared case-sensitively by the
        /// default comparer.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries;

        private HashCache(string path, Dictionary<string, Entry> entries)
        {
            _path = path;
            _entries = entries;
        }

        public static HashCache Load(string folder)
        {
            string path = Path.Combine(folder, CacheFile);
            Dictionary<string, Entry>? entries = null;
            try
            {
                if (File.Exists(path))
                    entries = JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(path));
            }
            catch { /* poškozená cache → začneme znovu */ }

            return new HashCache(path, entries ?? new Dictionary<string, Entry>());
        }

        /// <summary>
        /// The file must match on both length and timestamp. A length-only check misses same-size
        /// edits. The hash comparison ignores case, so a stored "abc123" matches an expected
        /// "ABC123".
        /// </summary>
        public bool TryMatch(string rel, FileInfo fi, string expectedHash)
            => _entries.TryGetValue(rel, out var e)
               && e.Length == fi.Length
               && e.LastWriteUtc == fi.LastWriteTimeUtc
               && string.Equals(e.Hash, expectedHash, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Overwrites any existing entry for the same path.
        /// </summary>
        public void PutKnown(string rel, long length, DateTime lastWriteUtc, string hash)
            => _entries[rel] = new Entry { Length = length, LastWriteUtc = lastWriteUtc, Hash = hash };

        public void Put(string rel, FileInfo fi, string hash)
            => PutKnown(rel, fi.Length, fi.LastWriteTimeUtc, hash);

        /// <summary>
        /// Serializes every entry and replaces the file. Write errors are not caught here.
        /// </summary>
        public void Save()
            => File.WriteAllText(_path, JsonConvert.SerializeObject(_entries, Formatting.Indented));
    }
}
