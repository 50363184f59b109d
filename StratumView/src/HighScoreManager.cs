using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Stratum.Data
{
    /// <summary>
    /// The hall of fame: the ten best entries by score, best first, kept in a small text file
    /// under Application.persistentDataPath, one entry a line.
    /// </summary>
    public class HighScoreManager
    {
        public class Entry
        {
            public string name;
            public int score;
            public int depth;
        }

        private const int MaxEntries = 10;
        private readonly List<Entry> _entries = new List<Entry>();

        private static string FilePath => Path.Combine(Application.persistentDataPath, "highscores.txt");

        public HighScoreManager()
        {
            if (!File.Exists(FilePath)) return;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var parts = line.Split('\t');
                if (parts.Length == 3 && int.TryParse(parts[1], out int score) && int.TryParse(parts[2], out int depth))
                    _entries.Add(new Entry { name = parts[0], score = score, depth = depth });
            }
        }

        public bool Qualifies(int score)
            => _entries.Count < MaxEntries || score > _entries[_entries.Count - 1].score;

        // A new entry goes below the entries with the same score, and the eleventh drops off.
        public void Insert(string name, int score, int depth)
        {
            int at = _entries.FindIndex(e => e.score < score);
            if (at < 0) at = _entries.Count;
            _entries.Insert(at, new Entry { name = name, score = score, depth = depth });
            if (_entries.Count > MaxEntries) _entries.RemoveRange(MaxEntries, _entries.Count - MaxEntries);

            var lines = new List<string>();
            foreach (var e in _entries) lines.Add($"{e.name}\t{e.score}\t{e.depth}");
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllLines(FilePath, lines);
        }

        public List<Entry> GetAll() => new List<Entry>(_entries);
    }
}
