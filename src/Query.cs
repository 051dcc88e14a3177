/*
 * Compiles a search string into a list of predicates over catalog entries and also offers
 * completions for the word being typed. Parse splits the text into tokens, splits each token on
 * '|', and turns each alternative into a predicate through Alternative and Core; each token adds
 * at most one term, and Matches requires every term to pass. Tag filters are resolved against the
 * catalog's tag counts plus Tags.Dynamic, and using craftable or bookmarked sets IsLive while
 * parsing. Suggest looks only at the last alternative of the last token and returns at most 20
 * suggestions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RecipeBrowser;

/// <summary>
/// A search language expression.
///
/// * Search terms are space-separated and case insensitive; all terms must match.
/// * Plain terms match the displayed name, the prefab key or the compact name.
/// * Terms joined with `|` are alternatives; any one of them must match.
/// * A leading `-` negates a term.
/// * `@mod` matches the mod an entry comes from.
/// * `#tag` matches entries carrying a tag. A tag that is only the start of several tags matches any of them.
///   Tags can be combined with `:`, e.g. `#tagA:tagB`, and `tag:value` pairs are kept together.
///   `#craftable` and `#bookmarked` are evaluated live.
/// * `^item` matches recipes that use the given item as an ingredient.
/// </summary>
internal sealed class Query
{
    /// <summary>True when the expression tests the craftable or bookmarked tag (ie. rows can change).</summary>
    public bool IsLive { get; private set; }

    /// <summary>
    /// Shared by every query and by the suggestion counts; while it is null, the bookmarked tag
    /// matches no entry and counts zero.
    /// </summary>
    public static Func<Entry, bool>? IsBookmarked { get; set; }

    /// <summary>
    /// A query with no terms matches every entry, because All returns true on an empty list.
    /// </summary>
    public bool IsEmpty { get => terms.Count == 0; }

    public static Query Parse(string text, Catalog catalog)
    {
        Query query = new();

        foreach (string token in Tokens(text))
        {
            // Empty pieces from "a||b" or a trailing '|' are dropped, and alternatives that parse
            // to null, such as a bare "@", are removed before counting.
            Func<Entry, bool>[] alternatives = token.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => query.Alternative(a, catalog))
                .Where(a => a != null).ToArray();

            // When every alternative was null, the token adds no term, so it filters nothing
            // rather than failing every entry.
            if (alternatives.Length == 1)
            {
                query.terms.Add(alternatives[0]);
            }
            else if (alternatives.Length > 1)
            {
                query.terms.Add(e => Any(alternatives, e));
            }
        }

        return query;
    }

    public bool Matches(Entry entry)
    {
        return All(terms, entry);
    }

    private readonly List<Func<Entry, bool>> terms = new();

    /// <summary>
    /// Stops at the first failing predicate; an empty list yields true.
    /// </summary>
    private static bool All(IList<Func<Entry, bool>> list, Entry entry)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (!list[i](entry))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Stops at the first passing predicate; an empty list yields false.
    /// </summary>
    private static bool Any(IList<Func<Entry, bool>> list, Entry entry)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i](entry))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Splits text into tokens, joining the words on both sides of a '|' alternation sign.</summary>
    private static IEnumerable<string> Tokens(string text)
    {
        // Spaces around '|' are removed before splitting on spaces and tabs, so "iron | copper"
        // becomes the single token "iron|copper"; null text yields no tokens.
        return Regex.Replace(text ?? "", @"\s*\|\s*", "|").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Parses one '|' alternative, which a leading '-' negates.</summary>
    private Func<Entry, bool>? Alternative(string text, Catalog catalog)
    {
        // The length check keeps a lone "-" from being stripped to an empty string, which Core
        // could not index.
        bool negate = text.Length > 1 && text[0] == '-';
        if (negate)
        {
            text = text.Substring(1);
        }

        // Both "-" and "--" end here as a lone '-', which has nothing to match and is dropped.
        if (text == "-")
        {
            return null;
        }

        Func<Entry, bool>? match = Core(text, catalog);
        // A null filter stays null even when negated, so "-@" is dropped instead of becoming a
        // match-everything term.
        return match is null || !negate ? match : e => !match(e);
    }

    private Func<Entry, bool>? Core(string text, Catalog catalog)
    {
        // Callers pass at least one character, so the body is empty rather than out of range for
        // one-character text.
        string body = text.Substring(1);
        switch (text[0])
        {
            case '@':
            {
                if (body.Length == 0)
                {
                    return null;
                }

                string mod = Compact(body);
                return e => Contains(e.CompactMod, mod);
            }
            case '#':
            {
                // "#" or "#::" holds no tag name and is dropped.
                if (body.Trim(':').Length == 0)
                {
                    return null;
                }

                // Each colon-separated part is matched on its own and all must hold, so
                // "#tagA:tagB" needs both tags on the entry.
                Func<Entry, bool>[] parts = TagParts(body, catalog).Select(p => TagMatcher(p, catalog)).ToArray();
                return parts.Length == 1 ? parts[0] : e => All(parts, e);
            }
            case '^':
            {
                if (body.Length == 0)
                {
                    return null;
                }

                // Built once at parse time: for each candidate ingredient, the usage cards whose
                // inputs really contain it contribute their output entries, and matching is then a
                // set lookup.
                HashSet<Entry> available = new(Ingredients(body, catalog).SelectMany(i => catalog.Cards(i, View.Usages)
                    .Where(c => c.Inputs.Any(s => s.Entry == i)).SelectMany(c => c.Outputs).Select(o => o.Entry)));
                return available.Contains;
            }
            default:
            {
                string word = text;
                // A plain word, including its first character, is a case-insensitive substring
                // test against the name, the key and the compact name.
                return e => Contains(e.Name, word) || Contains(e.Key, word) || Contains(e.CompactName, word);
            }
        }
    }

    /// <summary>Splits a tag filter on ':', keeping "tag:value" pairs together where such tags exist.</summary>
    private static List<string> TagParts(string body, Catalog catalog)
    {
        string[] raw = body.ToLowerInvariant().Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
        List<string> parts = new();
        for (int i = 0; i < raw.Length; i++)
        {
            // A segment is joined with the next one only when some stored tag starts with
            // "segment:", and ++i then skips the value; with a tag "biome:meadows",
            // "biome:meadows:food" gives "biome:meadows" and "food".
            bool value = i + 1 < raw.Length && catalog.TagCounts.Keys.Any(t => t.StartsWith(raw[i] + ":"));
            parts.Add(value ? raw[i] + ":" + raw[++i] : raw[i]);
        }

        return parts;
    }

    private static IEnumerable<string> AllTags(Catalog catalog)
    {
        // The same tag can appear in both sources, so callers remove duplicates.
        return catalog.TagCounts.Keys.Concat(Tags.Dynamic);
    }

    private Func<Entry, bool> TagMatcher(string part, Catalog catalog)
    {
        string? tag = Resolve(part, catalog);
        // Set as a side effect of parsing, so IsLive is final once Parse returns.
        if (tag is "craftable" or "bookmarked")
        {
            IsLive = true;
        }

        if (tag == "craftable")
        {
            return e => Stock.CanCraft(e, catalog);
        }

        if (tag == "bookmarked")
        {
            return e => IsBookmarked?.Invoke(e) ?? false;
        }

        // An unknown or ambiguous part falls back to an ordinal prefix test on the entry's tags,
        // so "#foo" matches any tag starting with "foo".
        return tag is not null ? e => e.Tags.Contains(tag) : e =>
        {
            foreach (string current in e.Tags)
            {
                if (current.StartsWith(part, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        };
    }

    /// <summary>Returns the tag named by this text, or null unless exactly one tag starts with it.</summary>
    private static string? Resolve(string part, Catalog catalog)
    {
        // An exact name wins even when it is also the start of longer tags.
        if (catalog.TagCounts.ContainsKey(part) || Tags.Dynamic.Contains(part))
        {
            return part;
        }

        // Two results are enough to tell a unique prefix from an ambiguous one. A tag can come from
        // both the stored counts and the dynamic list, so it is counted once.
        List<string> matches = AllTags(catalog).Where(t => t.StartsWith(part, StringComparison.Ordinal)).Distinct().Take(2).ToList();
        // With "bookmarked" the only tag starting with "bo", "bo" resolves to it; with two
        // candidates the result is null.
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// An exact key or compact-name match takes precedence; the substring search is used only when
    /// nothing matches exactly.
    /// </summary>
    private static List<Entry> Ingredients(string text, Catalog catalog)
    {
        string compact = Compact(text);
        List<Entry> exact = catalog.All.Where(e => string.Equals(e.Key, text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(e.CompactName, compact, StringComparison.OrdinalIgnoreCase)).ToList();
        return exact.Count > 0 ? exact : catalog.All.Where(e => Contains(e.Key, text) || Contains(e.CompactName, compact)).ToList();
    }

    private static bool Contains(string? text, string part)
    {
        return text is not null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string Compact(string text)
    {
        // Only spaces are removed; tabs and other characters stay.
        return text.Replace(" ", "");
    }

    /// <summary>Finishing suggestions for the token the cursor is in.</summary>
    public static IReadOnlyList<Suggestion> Suggest(string text, Catalog catalog)
    {
        List<Suggestion> result = new();
        // Text ending in whitespace means the cursor is after a finished token, so nothing is
        // suggested.
        if (string.IsNullOrEmpty(text) || char.IsWhiteSpace(text[text.Length - 1]) || catalog is null)
        {
            return result;
        }

        // LastIndexOfAny returns -1 without whitespace, so the whole text is the token.
        string token = text.Substring(text.LastIndexOfAny(new[] { ' ', '\t' }) + 1);
        // Leading '-' signs are removed so that negated filters get the same completions.
        token = token.Substring(token.LastIndexOf('|') + 1).TrimStart('-');
        if (token.Length == 0)
        {
            return result;
        }

        string body = token.Substring(1);
        switch (token[0])
        {
            case '#':
                SuggestTags(body.ToLowerInvariant(), catalog, result);
                break;
            case '@':
            {
                string mod = Compact(body);
                // Mods whose compact name contains the typed text, prefix matches first, then by
                // entry count, at most 20; the "Valheim" key is labelled Vanilla.
                result.AddRange(catalog.ModCounts.Where(m => Contains(Compact(m.Key), mod))
                    .OrderBy(m => Compact(m.Key).StartsWith(mod, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenByDescending(m => m.Value).Take(20).Select(m => new Suggestion("@" + Compact(m.Key),
                        m.Key == "Valheim" ? "Vanilla" : $"Mod {m.Key}", m.Value)));
                break;
            }
            // A bare '^' gives no ingredient suggestions.
            case '^' when body.Length > 0:
            {
                string compact = Compact(body);
                IEnumerable<Entry> matches = catalog.All.Where(e => Contains(e.Key, body) || Contains(e.CompactName, compact))
                    .OrderBy(e => e.Key.StartsWith(body, StringComparison.OrdinalIgnoreCase) || e.Name.StartsWith(body, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(e => e.Name);
                foreach (Entry entry in matches)
                {
                    // Counts distinct outputs of the usage cards that really consume the entry,
                    // the same set Core builds for '^'.
                    int usages = catalog.Cards(entry, View.Usages).Where(c => c.Inputs.Any(s => s.Entry == entry))
                        .SelectMany(c => c.Outputs).Select(o => o.Entry).Distinct().Count();
                    if (usages > 0)
                    {
                        result.Add(new Suggestion("^" + entry.Key, "Ingredient: " + entry.Name, usages));
                    }

                    // Entries with no usages are skipped, so this may scan the whole catalog
                    // before reaching 20.
                    if (result.Count >= 20)
                    {
                        break;
                    }
                }

                break;
            }
        }

        return result;
    }

    private static void SuggestTags(string body, Catalog catalog, List<Suggestion> result)
    {
        HashSet<string> seen = new();
        foreach (string tag in AllTags(catalog).Where(t => t.StartsWith(body, StringComparison.Ordinal)))
        {
            if (seen.Add(tag))
            {
                // Stored tags use their recorded count, while craftable and bookmarked are counted
                // live across the catalog.
                int count = Count(tag, catalog);
                if (count > 0)
                {
                    result.Add(new Suggestion("#" + tag, catalog.TagDescription(tag) ?? "", count));
                }
            }
        }

        // Half-typed "TagA:value" - offer completions that still fit the query in front of the colon.
        int split = body.LastIndexOf(':');
        // A colon at position zero leaves no head to filter by.
        if (split > 0)
        {
            string head = body.Substring(0, split);
            string partial = body.Substring(split + 1);
            // For "biome:me", the head "biome" is parsed as a query and the entries it matches are
            // kept, then each colon-free tag starting with "me" is counted among them.
            Query query = Parse("#" + head, catalog);
            List<Entry> matched = new();
            foreach (Entry entry in catalog.All)
            {
                if (query.Matches(entry))
                {
                    matched.Add(entry);
                }
            }

            // Only the first 40 candidate tags are counted, which bounds the work per keystroke.
            foreach (string tag in AllTags(catalog).Where(t => t.StartsWith(partial, StringComparison.Ordinal) && !t.Contains(':')).Take(40))
            {
                string completion = head + ":" + tag;
                // The seen set stops a completion already offered by the first loop from being
                // added twice.
                if (matched.Count > 0 && seen.Add(completion))
                {
                    Func<Entry, bool> applies = tag == "craftable" ? e => Stock.CanCraft(e, catalog)
                        : tag == "bookmarked" ? e => IsBookmarked?.Invoke(e) ?? false
                        : e => e.Tags.Contains(tag);
                    int count = 0;
                    foreach (Entry entry in matched)
                    {
                        if (applies(entry))
                        {
                            count++;
                        }
                    }

                    if (count > 0)
                    {
                        result.Add(new Suggestion("#" + completion, catalog.TagDescription(tag) ?? "", count));
                    }
                }
            }
        }

        // The exact typed tag comes first, then the highest counts, capped at 20, written back
        // into the caller's list.
        List<Suggestion> ordered = result.OrderBy(r => r.Completion == "#" + body ? 0 : 1).ThenByDescending(r => r.Count).Take(20).ToList();
        result.Clear();
        result.AddRange(ordered);
    }

    private static int Count(string tag, Catalog catalog)
    {
        // Tags missing from the stored counts are counted live when dynamic, and count zero
        // otherwise.
        return catalog.TagCounts.TryGetValue(tag, out int counted) ? counted : tag switch
        {
            "craftable" => catalog.All.Count(e => Stock.CanCraft(e, catalog)),
            "bookmarked" => catalog.All.Count(e => IsBookmarked?.Invoke(e) ?? false),
            _ => 0,
        };
    }
}
