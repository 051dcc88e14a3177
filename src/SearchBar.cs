/*
 * Builds a search field, clear button, sort button, a set of tag chips and a floating list of
 * completions inside an item panel's header. Every edit of the text, whether typed or written by a
 * chip, the clear button or a completion, runs through OnTextChanged. OnTextChanged recolours the
 * chips, asks Query.Suggest for completions and then calls the changed callback. The controls are
 * created at the origin and get their positions only from Layout, while Tick polls focus and the
 * Tab key to complete text and to show or hide the completion overlay. The text outlives the
 * instance through a static field, and the sort order lives in UiConfig.Sort.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace RecipeBrowser;

// The orders the sort button cycles through, in this order.
internal enum SortMode { Progression, Name, Mod }

// The search text box with sort toggle, filter chips and live completions.
internal sealed class SearchBar
{
    private const float ChipHeight = 26f;
    private const float ChipRow = ChipHeight + 4f;
    private const float SuggestionHeight = 24f;
    private const float SortWidth = 140f;
    private const int MaxSuggestions = 8;
    private static readonly Dictionary<SortMode, string> SortLabels = new()
    {
        [SortMode.Progression] = "Sort: progression",
        [SortMode.Name] = "Sort: name",
        [SortMode.Mod] = "Sort: mod",
    };

    private readonly ItemPanel panel;
    private readonly Catalog catalog;
    private readonly Action changed;
    private readonly InputField input;
    private readonly Button sort;
    private readonly RectTransform overlay;
    private readonly Press overlayHover;
    /// <summary>
    /// Static, so a bar built later starts with the text last typed into any bar.
    /// </summary>
    private static string lastText = "";
    /// <summary>
    /// Set by Complete so that Tick moves the caret to the end once the field reports focus, which
    /// may not happen in the same frame as ActivateInputField.
    /// </summary>
    private bool caretToEnd;
    private readonly Button clear;
    private const float ClearWidth = 32f;
    /// <summary>
    /// Each chip keeps its "#tag" token and a width equal to the label's preferred width plus 22
    /// for padding.
    /// </summary>
    private readonly List<(Button button, string tag, float width)> chips = [];
    /// <summary>
    /// Pooled suggestion rows: they are created on demand and never removed, and the unused ones
    /// are hidden.
    /// </summary>
    private readonly List<(GameObject row, Image highlight, Text text)> rows = [];
    private IReadOnlyList<Suggestion> suggestions = new List<Suggestion>();

    public string Text => input.text;
    public SortMode Sort => UiConfig.Sort.Value;
    /// <summary>
    /// Also true while the overlay's Press reports Hovered, so the completions can stay shown after
    /// focus leaves the field.
    /// </summary>
    public bool IsActive => input.isFocused || overlayHover.Hovered;

    public SearchBar(ItemPanel panel, Catalog catalog, Action changed)
    {
        this.panel = panel;
        this.catalog = catalog;
        this.changed = changed;

        GameObject field = GUIManager.Instance.CreateInputField(panel.Header, Vector2.zero, Vector2.zero, Vector2.zero, InputField.ContentType.Standard, "Search… (#tag, @mod, -exclude, ^ingredient, a|b)", 18, 300, ItemPanel.RowHeight);
        input = field.GetComponent<InputField>();
        // The saved text is set before the listener is attached, so restoring it does not fire the
        // changed callback; the constructor recolours the chips itself at the end.
        input.text = lastText;
        input.onValueChanged.AddListener(_ => OnTextChanged());

        clear = Ui.Button(panel.Header, "×", 0, 0, ClearWidth, ItemPanel.RowHeight, Clear);

        sort = Ui.Button(panel.Header, SortLabels[Sort], 0, 0, SortWidth, ItemPanel.RowHeight, CycleSort);
        sort.GetComponentInChildren<Text>().fontSize = 14;

        foreach ((string tag, string label) in Tags.Chips)
        {
            string token = "#" + tag;
            // Left click adds or swaps the chip token, and the Clicks component's Right callback
            // toggles its exclusion.
            Button chip = Ui.Button(panel.Header, label, 0, 0, 80, ChipHeight, () => Toggle(token, false));
            Text chipText = chip.GetComponentInChildren<Text>();
            chipText.fontSize = 14;
            chip.gameObject.AddComponent<Clicks>().Right = () => Toggle(token, true);
            chips.Add((chip, token, chipText.preferredWidth + 22));
        }

        // Parented to the panel root rather than the header so it can lie over the content below.
        // It starts hidden, and UpdateSuggestions sets its height.
        overlay = (RectTransform) Ui.Rect("Suggestions", panel.Root.transform, 0, 0, 300, 10).transform;
        overlay.gameObject.AddComponent<Image>().color = new Color(0.08f, 0.06f, 0.04f, 0.95f);
        overlayHover = overlay.gameObject.AddComponent<Press>();
        overlay.gameObject.SetActive(false);
        UpdateChips();
    }

    // Lays out the search area; returns the height it uses.
    public float Layout(float inner)
    {
        // The input gets what remains of the header after the sort and clear buttons and an 8 unit
        // gap, but at least 120; a 600 wide header gives 600 - 140 - 32 - 8 = 420.
        float w = Mathf.Max(120, panel.HeaderWidth - SortWidth - ClearWidth - 8);
        Ui.Place(input.gameObject, panel.Header, 0, 0, w, ItemPanel.RowHeight);
        Ui.Place(clear.gameObject, panel.Header, w + 2, 0, ClearWidth, ItemPanel.RowHeight);
        // Moves w past the clear button (32 wide plus a 2 gap), so with w = 420 the clear button
        // spans 422 to 454 and the sort button starts at 460.
        w += 34;
        Ui.Place(sort.gameObject, panel.Header, w + 6, 0, SortWidth, ItemPanel.RowHeight);

        float x = 0, row = 38;
        foreach ((Button button, _, float width) in chips)
        {
            // Wraps to a new row when a chip would cross the inner width, but never for the first
            // chip of a row, so a chip wider than the row is still placed. With inner 300 and
            // three 100 wide chips, the first two land at x 0 and 104, and the third wraps because
            // 208 + 100 > 300.
            if (x > 0 && x + width > inner)
            {
                x = 0;
                row += ChipRow;
            }
            Ui.Place(button.gameObject, panel.Header, x, row, width, ChipHeight);
            x += width + 4;
        }

        // The overlay sits just below the input row and is at least 360 wide; its height stays as
        // UpdateSuggestions set it.
        Ui.Place(overlay.gameObject, panel.Root.transform, 10, 44, Mathf.Max(w, 360), overlay.sizeDelta.y);
        // Returns the top of the last chip row plus one chip row and 6 padding; a single row gives
        // 38 + 30 + 6 = 74.
        return row + ChipRow + 6;
    }

    /// <summary>
    /// Reads Input.GetKeyDown, so it only catches Tab when called once per frame.
    /// </summary>
    public void Tick()
    {
        if (caretToEnd && input.isFocused)
        {
            input.MoveTextEnd(false);
            caretToEnd = false;
        }

        // Tab accepts the first suggestion, which is the one UpdateSuggestions highlights.
        if (input.isFocused && suggestions.Count > 0 && Input.GetKeyDown(KeyCode.Tab))
        {
            Complete(suggestions[0]);
        }

        bool active = IsActive && suggestions.Count > 0;
        if (overlay.gameObject.activeSelf != active)
        {
            overlay.gameObject.SetActive(active);
        }
        if (active)
        {
            // As the last sibling, the overlay draws over the other children of the panel root.
            overlay.SetAsLastSibling();
        }
    }

    public void Defocus()
    {
        if (input.isFocused)
        {
            input.DeactivateInputField();
        }
        overlay.gameObject.SetActive(false);
    }

    private void OnTextChanged()
    {
        // Setting input.text from code also fires onValueChanged, so Toggle, Clear and Complete
        // all arrive here too.
        lastText = input.text;
        UpdateChips();
        UpdateSuggestions();
        // Called last so the listener sees the updated chips and suggestions.
        changed();
    }

    private void Clear()
    {
        input.text = "";
        // Defocus hides the overlay at once instead of waiting for Tick.
        Defocus();
    }

    private void CycleSort()
    {
        // Steps to the next mode and wraps, so Mod (2) becomes (2 + 1) % 3 = 0, Progression. The
        // value is saved in the config before the label reads it back.
        UiConfig.Sort.Value = (SortMode) (((int) Sort + 1) % Enum.GetValues(typeof(SortMode)).Length);
        sort.GetComponentInChildren<Text>().text = SortLabels[Sort];
        changed();
    }

    // Single click replaces the filter group with this token; shift toggles
    // the token within the existing group for OR. Right click toggles an
    // exclusion of the token.
    private void Toggle(string token, bool negate)
    {
        // Splitting drops empty entries, so repeated spaces collapse when the text is rewritten
        // below.
        List<string> tokens = input.text.Split([' '], StringSplitOptions.RemoveEmptyEntries).ToList();
        // Any exclusion of this token is dropped on every click. removedExclusion makes a right
        // click on an excluded chip only lift the exclusion.
        bool removedExclusion = tokens.RemoveAll(t => Same(t, "-" + token)) > 0;

        // Excluding also strips the token from the first category group, so right clicking #food
        // in "#food|#tools" gives "#tools -#food"; a group left empty is removed.
        if (negate)
        {
            tokens.RemoveAll(t => Same(t, token));
            int group = tokens.FindIndex(IsCategoryGroup);
            if (group >= 0)
            {
                tokens[group] = Without(tokens[group], token);
            }
            tokens.RemoveAll(t => t.Length == 0);
            if (!removedExclusion)
            {
                tokens.Add("-" + token);
            }
        }
        else if (!IsCategory(token))
        {
            // Non-category tags toggle as standalone tokens: removed if present, otherwise
            // appended.
            if (tokens.RemoveAll(t => Same(t, token)) == 0)
            {
                tokens.Add(token);
            }
        }
        else
        {
            // Only the first token made wholly of categories counts as the group; without one, a
            // new group is inserted at the front.
            int group = tokens.FindIndex(IsCategoryGroup);
            List<string> parts = group >= 0 ? [.. tokens[group].Split('|')] : [];

            bool current = parts.Any(p => Same(p, token));
            // Shift adds or removes the token within the OR group. A plain click clears the group
            // when the token is its only member and otherwise replaces the group with the token
            // alone, so clicking #food in "#food|#tools" leaves "#food".
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                if (current)
                {
                    parts.RemoveAll(p => Same(p, token));
                }
                else
                {
                    parts.Add(token);
                }
            }
            else if (current && parts.Count == 1)
            {
                parts = [];
            }
            else
            {
                parts = [token];
            }

            string merged = string.Join("|", parts);
            if (group >= 0)
            {
                tokens[group] = merged;
            }
            else
            {
                tokens.Insert(0, merged);
            }
            tokens.RemoveAll(t => t.Length == 0);
        }

        // The trailing space lets the user type a new token at once and leaves the last token
        // empty for Replace.
        input.text = tokens.Count == 0 ? "" : string.Join(" ", tokens) + " ";
    }

    private bool IsCategory(string token)
    {
        // The tag after '#' is lowercased before the lookup, so "#Food" and "#food" give the same
        // answer.
        return token.StartsWith("#") && Tags.Categories.Contains(token.Substring(1).ToLowerInvariant());
    }

    private bool IsCategoryGroup(string token)
    {
        // A single category token counts as a group of one.
        return token.Split('|').All(IsCategory);
    }

    private static string Without(string group, string token)
    {
        // Returns an empty string when every part matched, which the caller then removes.
        return string.Join("|", group.Split('|').Where(p => !Same(p, token)));
    }

    private static bool Same(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    // Highlight active and excluded tokens among the chips.
    private void UpdateChips()
    {
        string[] tokens = input.text.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        foreach ((Button button, string tag, _) in chips)
        {
            // Orange when the tag appears as a token or as one part of a pipe group, the Missing
            // colour when it appears only as a standalone exclusion, and muted otherwise.
            button.GetComponentInChildren<Text>().color =
                tokens.Any(t => t.Split('|').Any(p => Same(p, tag))) ? Ui.Orange :
                tokens.Any(t => Same(t, "-" + tag)) ? Ui.Missing : Ui.Muted;
        }
    }

    private void UpdateSuggestions()
    {
        // A null result is treated as no suggestions; at most eight are shown.
        suggestions = Query.Suggest(input.text, catalog) ?? new List<Suggestion>();
        int count = Mathf.Min(MaxSuggestions, suggestions.Count);
        while (rows.Count < count)
        {
            // Each row is built with its own index, and its click reads the current suggestions
            // list at that index.
            rows.Add(CreateRow(rows.Count));
        }
        for (int i = 0; i < rows.Count; i++)
        {
            (GameObject row, Image highlight, Text text) = rows[i];
            row.SetActive(i < count);
            if (i < count)
            {
                Suggestion suggestion = suggestions[i];
                text.text = $"<color=#ffa13d>{suggestion.Completion}</color>  {suggestion.Description}  <color=#bbbbbb>({suggestion.Count})</color>";
                // Only the first row is highlighted, matching what Tab accepts.
                highlight.color = i == 0 ? new Color(1f, 0.63f, 0.24f, 0.18f) : Color.clear;
            }
        }
        // The height fits the shown rows plus 4, so three suggestions give 3 * 24 + 4 = 76.
        overlay.sizeDelta = new Vector2(overlay.sizeDelta.x, count * SuggestionHeight + 4);
    }

    private (GameObject row, Image highlight, Text text) CreateRow(int index)
    {
        GameObject row = Ui.Rect("Suggestion", overlay, 2, 2 + index * SuggestionHeight, 0, SuggestionHeight);
        RectTransform rowRect = (RectTransform) row.transform;
        rowRect.anchorMax = new Vector2(1, 1);
        rowRect.sizeDelta = new Vector2(-4, SuggestionHeight);

        Image highlight = row.AddComponent<Image>();

        Text text = Ui.Label(row.transform, "", 6, 0, 0, SuggestionHeight, 15, TextAnchor.MiddleLeft);
        RectTransform rect = (RectTransform) text.transform;
        rect.anchorMax = new Vector2(1, 1);
        rect.sizeDelta = new Vector2(-12, SuggestionHeight);

        row.AddComponent<Press>().Pressed = () =>
        {
            // The list may have shrunk since the row was built, so the index is checked before
            // use.
            if (index < suggestions.Count)
            {
                Complete(suggestions[index]);
            }
        };

        return (row, highlight, text);
    }

    // Replace the last token with the completion and move the caret to the end.
    private void Complete(Suggestion suggestion)
    {
        // Replaces only the token being edited and adds a space so the next token can be typed
        // straight away.
        input.text = Replace(input.text, suggestion.Completion) + " ";

        if (input.isFocused)
        {
            input.MoveTextEnd(false);
        }
        else
        {
            input.ActivateInputField();
        }

        // Set in either branch; Tick clears it once it has moved the caret in a focused field.
        caretToEnd = true;
    }

    private static string Replace(string text, string completion)
    {
        // Isolates the last space-separated token, keeps any group text up to its last pipe and a
        // leading '-' on the part being typed, then joins them to the completion. For "#food -@ab"
        // and "@abc", start is 6, negation is "-" and the result is "#food -@abc"; for "#food|#to"
        // and "#tools" it is "#food|#tools".
        int start = text.LastIndexOf(' ') + 1;
        string token = text.Substring(start);
        int pipe = token.LastIndexOf('|');
        string prefix = token.Substring(0, pipe + 1);
        string part = token.Substring(pipe + 1);
        string negation = part.StartsWith("-") ? "-" : "";
        part = part.Substring(negation.Length);
        // A completion that carries its own '-', or already begins with the typed group prefix,
        // would otherwise repeat it.
        if (completion.StartsWith("-"))
        {
            negation = "";
        }
        if (prefix.Length > 0 && completion.StartsWith(prefix))
        {
            prefix = "";
        }

        // Keep the prefix typed up to a colon in place of the leading '#'.
        int colon = part.LastIndexOf(':');
        // For part "x:fo" and completion "#food", colon is 1 and the result is "x:food". A colon
        // at index 0, or a completion already starting with "x:", leaves the completion unchanged.
        if (colon > 0 && completion.StartsWith("#") && !completion.StartsWith(part.Substring(0, colon + 1), StringComparison.OrdinalIgnoreCase))
        {
            completion = part.Substring(0, colon + 1) + completion.Substring(1);
        }

        return text.Substring(0, start) + prefix + negation + completion;
    }
}
