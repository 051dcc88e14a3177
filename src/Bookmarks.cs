/*
 * Keeps an ordered list of bookmark keys in a text file, one key per line, dropping blank lines on
 * load. Each successful add, remove or move rewrites the whole file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RecipeBrowser;

internal sealed class Bookmarks(string path)
{
    private readonly string file = path;
    private readonly List<string> keys = File.Exists(path)
        ? File.ReadAllLines(path).Where(l => l.Length > 0).ToList()
        : [];

    public IReadOnlyList<string> Keys => keys;
    public bool Contains(string key) => keys.Contains(key);

    public void Add(string key)
    {
        // A key already present is ignored, so adding never duplicates it.
        if (keys.Contains(key)) return;
        keys.Add(key);
        File.WriteAllLines(file, keys);
    }

    public void Remove(string key)
    {
        if (!keys.Remove(key)) return;
        File.WriteAllLines(file, keys);
    }
    
    /// A null target appends at the end.
    public void Move(string key, string target)
    {
        if (key == target || !keys.Contains(key)) return;
        // A null target aims at the last index. The key is removed before the insert. With
        // [a,b,c], Move(a,c) gives [b,c,a], Move(c,a) gives [c,a,b], and Move(a,null) gives
        // [b,c,a].
        var spot = target == null ? keys.Count - 1 : keys.IndexOf(target);
        if (spot < 0) return;
        keys.Remove(key);
        // Clamping keeps the insert index valid after the removal has shortened the list.
        keys.Insert(System.Math.Min(spot, keys.Count), key);
        File.WriteAllLines(file, keys);
    }
}
