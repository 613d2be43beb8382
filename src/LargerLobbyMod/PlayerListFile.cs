using System;
using System.Collections.Generic;
using System.IO;

namespace LargerLobbyMod
{
    /// <summary>
    /// A small name list saved as <c>key|name</c> lines in the BepInEx config folder.
    /// Editing the file by hand works too while the game is closed.
    /// </summary>
    internal class PlayerListFile
    {
        internal class Entry
        {
            public string Key;    // platform user id, eos:<eos id>/<local id>, or name:<name>
            public string Name;
        }

        private readonly string path;
        private readonly string header;
        private List<Entry> entries;
        private bool readFailed;    // a list that couldn't be read is never saved over the file

        internal PlayerListFile(string fileName, string header)
        {
            path = Path.Combine(BepInEx.Paths.ConfigPath, fileName);
            this.header = header;
        }

        internal List<Entry> All()
        {
            if (entries != null)
                return entries;
            entries = new List<Entry>();
            try
            {
                if (File.Exists(path))
                {
                    foreach (string raw in File.ReadAllLines(path))
                    {
                        string line = raw.Trim();
                        // The trimmed line is tested for "#", so an indented "#" line is a comment
                        // too.
                        if (line.Length == 0 || line.StartsWith("#"))
                            continue;
                        int split = line.IndexOf('|');
                        // A line without "|" uses the whole text as both key and name.
                        entries.Add(split >= 0
                            ? new Entry { Key = line.Substring(0, split).Trim(), Name = line.Substring(split + 1).Trim() }
                            : new Entry { Key = line, Name = line });
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError("Couldn't read " + Path.GetFileName(path) + ": " + ex.Message);
                readFailed = true;
            }
            return entries;
        }

        internal bool Contains(string key)
        {
            return All().Exists(e => e.Key == key);
        }

        internal void Add(string key, string name)
        {
            // Keys are kept unique, and a duplicate add leaves the stored name unchanged.
            if (Contains(key))
                return;
            All().Add(new Entry { Key = key, Name = name });
            Save();
        }

        internal void Remove(string key)
        {
            All().RemoveAll(e => e.Key == key);
            // Every removal rewrites the file, even when nothing matched.
            Save();
        }

        private void Save()
        {
            if (readFailed)
            {
                Plugin.Logger.LogError("Not saving " + Path.GetFileName(path) + ": it couldn't be read, so it is left as it is");
                return;
            }
            try
            {
                // The header is written first. On the next load it is skipped as a comment,
                // because it starts with "#".
                var lines = new List<string> { header };
                // This uses the cached list directly. That works because Add and Remove call All()
                // first, which loads it.
                foreach (Entry e in entries)
                    lines.Add(e.Key + "|" + e.Name);
                File.WriteAllLines(path, lines);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError("Couldn't save " + Path.GetFileName(path) + ": " + ex.Message);
            }
        }
    }
}
