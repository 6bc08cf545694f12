/*
 * Runs xUnit tests against HashCache and the manifest model, each test in its own temporary
 * directory. The constructor creates the directory and Dispose deletes it recursively. The tests
 * cover a Save/Load round trip, an empty load from a missing or corrupt cache file, and manifest
 * deserialization.
 */
using System;
using System.IO;

using BravaNex;
using Newtonsoft.Json;
using Xunit;

public class UpdateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every Fact gets a fresh, empty directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("bravanex-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void HashCache_AfterSave_MatchesOnlyUnchangedFileAndSameHash()
    {
        string file = Path.Combine(_dir, "a.mul");
        File.WriteAllText(file, "abcd");
        var cache = HashCache.Load(_dir);
        cache.Put("a.mul", new FileInfo(file), "abc123");
        cache.Save();

        var loaded = HashCache.Load(_dir);
        // The uppercase expected hash still matches because the hash comparison ignores case.
        Assert.True(loaded.TryMatch("a.mul", new FileInfo(file), "ABC123"));
        // Length and time match here, so only the differing hash causes the miss.
        Assert.False(loaded.TryMatch("a.mul", new FileInfo(file), "ffff00"));

        // stejná délka, jiný čas zápisu
        File.WriteAllText(file, "wxyz");
        // "wxyz" keeps the length at 4 bytes, so only the timestamp can cause the miss. Shifting
        // it five minutes ensures it differs even within timestamp resolution.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(5));
        Assert.False(loaded.TryMatch("a.mul", new FileInfo(file), "abc123"));
    }

    [Fact]
    public void HashCache_MissingOrCorruptFile_LoadsEmpty()
    {
        string file = Path.Combine(_dir, "a.mul");
        File.WriteAllText(file, "abcd");
        // No cache file exists yet, so Load starts empty.
        Assert.False(HashCache.Load(_dir).TryMatch("a.mul", new FileInfo(file), "abc123"));

        // Invalid JSON must be swallowed by Load rather than thrown.
        File.WriteAllText(Path.Combine(_dir, ".mk_hashcache.json"), "{ not json");
        Assert.False(HashCache.Load(_dir).TryMatch("a.mul", new FileInfo(file), "abc123"));
    }

    [Fact]
    public void Manifest_AsReadmeShowsIt_Deserializes()
    {
        const string json = @"{
  ""clientVersion"": ""7.0.95"",
  ""files"": {
    ""ClassicUO/GalnevoUO.exe"": { ""size"": 1048576, ""hash"": ""9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08"" },
    ""art.mul"": { ""size"": 42, ""hash"": ""e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855"" }
  }
}";
        // The camelCase keys bind to PascalCase properties because Newtonsoft matches member names
        // case-insensitively.
        var m = JsonConvert.DeserializeObject<ManifestRoot>(json)!;
        Assert.Equal("7.0.95", m.ClientVersion);
        Assert.Equal(2, m.Files.Count);
        Assert.Equal(1048576, m.Files["ClassicUO/GalnevoUO.exe"].Size);
        Assert.Equal("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", m.Files["art.mul"].Hash);
    }
}
