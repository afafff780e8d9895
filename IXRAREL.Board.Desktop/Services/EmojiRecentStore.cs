/*
 * Keeps a newest-first list of at most 32 emoji glyphs in a JSON file beside the client settings,
 * behind one static lock, and swallows read and write failures.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace IXRAREL.Board.Desktop.Services;

public static class EmojiRecentStore
{
    private const int MaximumRecent = 32;
    private static readonly object Sync = new();

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXRAREL", "Board", "emoji-recent.json");

    public static IReadOnlyList<string> Load()
    {
        lock (Sync)
        {
            try
            {
                return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? [] : [];
            }
            catch
            {
                return [];
            }
        }
    }

    public static void Add(string glyph)
    {
        if (string.IsNullOrWhiteSpace(glyph)) return;
        lock (Sync)
        {
            try
            {
                // Load takes the same lock again, which the re-entrant lock allows on one thread.
                // Example: a full list of 32 without the glyph keeps its first 31, dropping the
                // oldest, then the glyph goes first, giving 32.
                var values = Load().Where(item => !string.Equals(item, glyph, StringComparison.Ordinal)).Take(MaximumRecent - 1).ToList();
                values.Insert(0, glyph);
                var directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            }
            catch
            {
            }
        }
    }
}
