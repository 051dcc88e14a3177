using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RecipeBrowser
{
    /// <summary>The window's tabs, in their order.</summary>
    internal enum View { Recipes, Sources, Upgrades, Usages }

    internal sealed class RecipeWindow
    {
        // Layout, in pixels. Pad is the gap between a card's edge and
        // everything inside it.
        private const float SlotSize = 40, Cell = 44, Pad = 16, CardHeight = 132;
        private const float TabHeight = 30, GroupRowHeight = 28, PagerHeight = 30;
        private const float TabsTop = 52, GroupsTop = TabsTop + TabHeight + 8,
                            Chrome = GroupsTop + 8 + PagerHeight + Pad,
                            MinWidth = 520, SelectHintWidth = 110;

        // The group filter that shows every card.
        private const string All = "All";

        /// <summary>
        /// This order sets the tab order and which view is the fallback.
        /// </summary>
        private static readonly (View view, string label)[] Views =
        {
            (View.Recipes, "Recipes"), (View.Sources, "Sources"),
            (View.Upgrades, "Upgrades"), (View.Usages, "Usages"),
        };

        private readonly RectTransform canvas;
        private readonly Catalog catalog;
        public GameObject Root { get; }
        public bool IsOpen => Root && Root.activeSelf;

        private readonly GameObject handle;
        private readonly Text title, pageLabel;
        private readonly Button back, close, previous, next;
        private readonly Dictionary<View, Button> viewTabs = new Dictionary<View, Button>();
        private readonly RectTransform groupTabs, cards;
        private readonly Frame frame;

        // Navigation: the shown entry and its view, and where you came from so
        // back works like a browser.
        private (Entry entry, View view)? current;
        private readonly Stack<(Entry entry, View view)> history = new Stack<(Entry, View)>();
        private int first, cardsPerPage = 1;
        private string group = All;
        private float width, groupsHeight;
        private (float width, int perPage) rendered;
        private bool dirty = true; // something non-geometric changed; next Fit re-renders

        public RecipeWindow(RectTransform canvas, Catalog catalog, Rect defaultArea)
        {
            this.canvas = canvas;
            this.catalog = catalog;
            Root = GUIManager.Instance.CreateWoodpanel(canvas, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, MinWidth, 400, false);

            handle = Ui.Rect("Handle", Root.transform, 0, 0, MinWidth, TabsTop);
            title = Ui.Label(Root.transform, "", Pad, Pad, 100, 34, 22, align: TextAnchor.MiddleLeft, color: Ui.Orange);
            back = Ui.Button(Root.transform, "Back", 0, Pad, 90, 30, Back);
            close = Ui.Button(Root.transform, "×", 0, Pad, 34, 30, Close);
            foreach (var (view, name) in Views)
                viewTabs[view] = Ui.Button(Root.transform, "", 0, TabsTop, 100, TabHeight, () => Show(current.Value.entry, view, false));
            groupTabs = (RectTransform)Ui.Rect("Groups", Root.transform, Pad, GroupsTop, 100, groupsHeight).transform;

            // One page of cards, rebuilt wholesale on every change. A wheel
            // step only moves `first` and re-renders this box.
            var cardsRect = Ui.Rect("Cards", Root.transform, 0, GroupsTop, 100, 100);
            cardsRect.AddComponent<Image>().color = Color.clear;
            // first may go out of range here; RenderCards clamps it.
            cardsRect.AddComponent<ScrollArea>().Scrolled = delta => { first += delta; RenderCards(); };
            cards = (RectTransform)cardsRect.transform;
            previous = Ui.Button(Root.transform, "<", Pad, 0, SlotSize, PagerHeight,
                () => { first -= cardsPerPage; RenderCards(); });
            pageLabel = Ui.Label(Root.transform, "", 0, 0, 100, PagerHeight, 14, align: TextAnchor.MiddleCenter, color: Ui.Muted);
            BestFit(pageLabel, 14);
            next = Ui.Button(Root.transform, ">", 0, 0, SlotSize, PagerHeight,
                () => { first += cardsPerPage; RenderCards(); });

            frame = new Frame(canvas, (RectTransform)Root.transform, Fit, new Vector2(0, CardHeight));
            frame.AddMoveHandle(handle);
            frame.AddResizeHandle();
            // Saved without the group rows' strip, so the stored height doesn't depend on the
            // shown entry.
            frame.Saved = r => UiConfig.Save(UiConfig.WindowRect, Base(r), canvas.rect);
            Reset(defaultArea);
            Root.SetActive(false);
        }

        // The window sized to its content, anchored `area`'s top. The height
        // is a floor, not an exact size: Fit grows it when the group tabs need
        // another row.
        public static Rect DefaultRect(Rect area)
        {
            float width = Mathf.Max(MinWidth, area.width);
            // At least two card rows, with space reserved for one group row. An area 700 high
            // gives (700 - 144 - 28) / 132 = 4 rows and a height of 672.
            int rows = Mathf.Max(2, Mathf.FloorToInt((area.height - Chrome - GroupRowHeight) / CardHeight));
            return new Rect(area.center.x - width / 2, area.yMin, width, Chrome + rows * CardHeight);
        }

        public void Reset(Rect defaultArea)
        {
            // The saved and default rects leave out the group rows, so the shown entry's rows are
            // added back, as Show does.
            var r = UiConfig.Load(UiConfig.WindowRect, canvas.rect, DefaultRect(defaultArea));
            frame.Place(new Rect(r.xMin, r.yMin, r.width, r.height + groupsHeight));
        }

        // The rect without the extra strip the group tabs add below them, so
        // saved positions don't drift when rows appear and disappear.
        private Rect Base(Rect r) => new Rect(r.xMin, r.yMin, r.width, r.height - groupsHeight);

        private Rect Fit(Rect desired)
        {
            // Never narrower than the minimum width.
            width = Mathf.Max(MinWidth, desired.width);
            var (chips, tabRows) = GroupLayout(width);
            groupsHeight = tabRows * GroupRowHeight;
            // The 0.01 absorbs float error, so a height that fits an exact number of cards isn't
            // floored one short. With Chrome at 144 and one group row of 28, a height of 568 gives
            // 3 cards.
            cardsPerPage = Mathf.Max(1, Mathf.FloorToInt((desired.height - Chrome - groupsHeight) / CardHeight + 0.01f));
            float height = Chrome + groupsHeight + cardsPerPage * CardHeight;
            float cardsTop = GroupsTop + groupsHeight + 4;

            Ui.Place(handle, Root.transform, 0, 0, width, TabsTop);
            // The title leaves 140 px on the right for Back and the close button.
            Ui.Place(title.gameObject, Root.transform, Pad, Pad, width - 2 * Pad - 140, 34);
            Ui.Place(back.gameObject, Root.transform, width - Pad - 130, Pad, 90, 30);
            Ui.Place(close.gameObject, Root.transform, width - Pad - 34, Pad, 34, 30);
            Ui.Place(groupTabs.gameObject, Root.transform, Pad, GroupsTop, width - 2 * Pad, groupsHeight);
            Ui.Place(cards.gameObject, Root.transform, 0, cardsTop, width, cardsPerPage * CardHeight);
            float pagerY = height - Pad - PagerHeight;
            Ui.Place(previous.gameObject, Root.transform, Pad, pagerY, SlotSize, PagerHeight);
            Ui.Place(pageLabel.gameObject, Root.transform, Pad + SlotSize + 4, pagerY, width - 2 * (Pad + SlotSize + 4), PagerHeight);
            Ui.Place(next.gameObject, Root.transform, width - Pad - SlotSize, pagerY, SlotSize, PagerHeight);

            // Re-fits that change neither the width nor the page size, with
            // nothing else changed, must not rebuild anything.
            if (!dirty && rendered == (width, cardsPerPage)) return new Rect(desired.xMin, desired.yMax - height, width, height);
            // Cleared before rendering, and the rendered size is recorded, so a re-fit of the same
            // size is skipped.
            dirty = false;
            rendered = (width, cardsPerPage);
            LayoutTabs();
            RenderGroupTabs();
            RenderCards();
            return new Rect(desired.xMin, desired.yMax - height, width, height);
        }

        public void Open(Entry entry, View view) => Show(entry, view, true);

        // Something behind the window changed (an inventory item arrived, was
        // crafted, burned): redraw the open entry and its status bubbles.
        public void Refresh() { if (IsOpen) RenderCards(); }

        // Back steps through the windows you came through; with no history it
        // closes.
        public void Back()
        {
            // With nothing to go back to, Back closes the window.
            if (history.Count == 0) { Close(); return; }
            var (entry, view) = history.Pop();
            Show(entry, view, false);
        }

        public void Close()
        {
            // History is dropped, so the next Open starts a fresh trail.
            history.Clear();
            current = null;
            Root.SetActive(false);
        }

        private void Show(Entry entry, View view, bool remember)
        {
            var available = Views.Select(v => v.view).Where(v => catalog.Cards(entry, v).Count > 0).ToList();
            // The first view in Views order that has cards replaces a view with none. If no view
            // has cards, the requested one is kept.
            if (!available.Contains(view)) view = available.DefaultIfEmpty(view).First();
            // Back passes remember as false, so stepping back never pushes the entry it leaves.
            if (remember && current != null) history.Push(current.Value);
            current = (entry, view);
            first = 0;
            // The filter is reset because the previous entry's group may not exist for this one.
            group = All;
            dirty = true;

            Root.SetActive(true);
            Root.transform.SetAsLastSibling();  // over the crafting panel that may already be open
            title.text = entry.Name + "  <size=15><color=#bbbbbb>" + entry.Mod + "</color></size>";
            var r = frame.Rect;
            // Swap the old group rows' height for the new entry's, so the
            // cards area keeps its size.
            float newGroupsHeight = GroupLayout(width).rows * GroupRowHeight;
            // groupsHeight still holds the previous entry's rows here. dirty was already set, so
            // the next Fit rebuilds tabs and cards even if the width and page size come out
            // unchanged.
            frame.Place(new Rect(r.xMin, r.yMin, r.width, r.height - groupsHeight + newGroupsHeight));
        }

        // Show only the tabs that have cards, spread over the window width.
        private void LayoutTabs()
        {
            if (current == null)
            {
                foreach (var tab in viewTabs.Values) tab.gameObject.SetActive(false);
                return;
            }
            var (entry, view) = current.Value;
            var visible = Views.Where(v => catalog.Cards(entry, v.view).Count > 0).ToList();
            // Tabs share the row with 8 px gaps. At width 520 with four tabs, each is (520 - 32 -
            // 24) / 4 = 116.
            float tabWidth = (width - 2 * Pad - 8 * Mathf.Max(0, visible.Count - 1)) / Mathf.Max(1, visible.Count);
            foreach (var (tabView, label) in Views)
            {
                var tab = viewTabs[tabView];
                int column = visible.FindIndex(v => v.view == tabView);
                tab.gameObject.SetActive(column >= 0);
                if (column < 0) continue;
                Ui.Place(tab.gameObject, Root.transform, Pad + column * (tabWidth + 8), TabsTop, tabWidth, TabHeight);
                int count = catalog.Cards(entry, tabView).Count;
                SetTabLabel(tab, $"{label} ({count})", tabView == view);
            }
        }

        private static void SetTabLabel(Button tab, string text, bool active)
        {
            var label = tab.GetComponentInChildren<Text>();
            label.text = text;
            label.color = active ? Ui.Orange : Ui.Muted;
        }

        private static void BestFit(Text label, int max)
        {
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 10;
            label.resizeTextMaxSize = max;
        }

        private IReadOnlyList<RecipeCard> CurrentCards() =>
            current == null ? new List<RecipeCard>() : catalog.Cards(current.Value.entry, current.Value.view);

        // Chips wrapped into rows in the given window width, the overall
        // count first, then the groups by size. Below two groups there's
        // nothing to filter by.
        private (List<(string name, string label, float x, float y, float w)> chips, int rows) GroupLayout(float windowWidth)
        {
            var chips = new List<(string, string, float, float, float)>();
            var cards = CurrentCards();
            var counts = cards.GroupBy(c => c.Group)
                              .OrderByDescending(g => g.Count())
                              .Select(g => (g.Key, g.Count()))
                              .ToList();
            // With fewer than two groups there are no chips and no group rows, so groupsHeight
            // becomes 0.
            if (counts.Count < 2) return (chips, 0);

            float rowWidth = windowWidth - 2 * Pad;
            float x = 0, y = 0;
            // The All chip comes first and counts every card in the view.
            foreach (var (name, count) in counts.Prepend((All, cards.Count)))
            {
                var text = $"{name} ({count})";
                // Estimate: Jotunn tabs around ~8.5 px/char at size 18.
                float tabWidth = Mathf.Min(rowWidth, 22 + text.Length * 8.5f);
                // A chip is wrapped only when it isn't first on its row, so an over-wide chip
                // still gets a row of its own. Its width is already capped at the row width.
                if (x > 0 && x + tabWidth > rowWidth) { x = 0; y += GroupRowHeight; }
                chips.Add((name, text, x, y, tabWidth));
                x += tabWidth + 6;
            }
            // Rows are counted from the last chip's top. Two wraps leave y at 56, giving 3 rows.
            // Rounding guards against a y just under a whole row.
            return (chips, Mathf.RoundToInt(y / GroupRowHeight) + 1);
        }

        private void RenderGroupTabs()
        {
            // Destroy is deferred to the end of the frame, so iterating the children while
            // destroying them is fine. The old children remain until then.
            foreach (Transform child in groupTabs) UnityEngine.Object.Destroy(child.gameObject);
            foreach (var (name, label, x, y, w) in GroupLayout(width).chips)
            {
                var tab = Ui.Button(groupTabs, label, x, y, w, 24,
                    () => { group = name; first = 0; RenderGroupTabs(); RenderCards(); });
                SetTabLabel(tab, label, name == group);
            }
        }

        // One page of the current view's cards, filtered by the chosen group.
        // Rebuilt wholesale on every change.
        private void RenderCards()
        {
            // Old cards are cleared even when nothing is shown.
            foreach (Transform child in this.cards) UnityEngine.Object.Destroy(child.gameObject);
            if (current == null) return;

            // Inventory counts are re-read for every render.
            Stock.Invalidate();

            var cards = CurrentCards().Where(v => group == All || v.Group == group).ToList();
            // Clamping keeps the last page full and absorbs wheel or pager steps past either end.
            // With 10 cards and 4 per page, first 8 becomes 6 and the page shows 7–10.
            first = Mathf.Clamp(first, 0, Mathf.Max(0, cards.Count - cardsPerPage));
            int last = Mathf.Min(cards.Count, first + cardsPerPage);
            var page = cards.Count == 0 ? "0" : last - first <= 1 ? $"{first + 1}" : $"{first + 1}–{last}";
            pageLabel.text = $"{page} of {cards.Count}  ·  wheel scrolls · left click = recipes, right click = usages · Backspace back · click a card to select it in crafting";
            if (cards.Count == 0) Ui.Label(this.cards, "Nothing found", Pad, 0, width - 2 * Pad, SlotSize, 18, align: TextAnchor.MiddleLeft, color: Ui.Muted);

            for (int index = first; index < last; index++)
                RenderCard(cards[index], (index - first) * CardHeight);
        }

        private void RenderCard(RecipeCard card, float top)
        {
            float innerWidth = width - 2 * Pad;
            bool selectable = CanSelect(card);
            // The card is 124 high inside a 132 cell, leaving an 8 px gap between cards.
            var row = Ui.Rect("Card", cards, Pad, top, innerWidth, 124);
            // Actual recipe cards are clickable (select them in the crafting
            // panel); the requires/yields and bare item cards never are.
            row.AddComponent<Image>().color = selectable ? new Color(0.3f, 0.18f, 0.04f, 0.45f) : new Color(0, 0, 0, 0.3f);
            // Every recipe card takes clicks, even when not selectable. Select rechecks and
            // explains why it can't select.
            if (card.Recipe != null) row.AddComponent<Clicks>().Left = () => Select(card);
            // Station, title and biome on the card's top line.
            float x = 8;
            if (card.Station != null)
            {
                Slot.Create(row.transform, x, 4, 32, false, Open, null).Show(card.Station);
                x += SlotSize;
            }
            var where = card.Station == null ? ""
                      : "  ·  " + card.Station.Name + (card.StationLevel > 1 ? $" level {card.StationLevel}" : "");
            string biome = card.Biome is int b ? "  <size=14><color=#bbbbbb>· " + Progression.Name(b) + "</color></size>" : "";
            // The title gives up room for the select hint only when the hint is shown.
            var label = Ui.Label(row.transform, card.Title + where + biome, x, 4, innerWidth - x - 8 - (selectable ? SelectHintWidth : 0), 32, 18,
                align: TextAnchor.MiddleLeft, color: Ui.Orange);
            BestFit(label, 18);
            if (selectable)
                Ui.Label(row.transform, "click to select", innerWidth - SelectHintWidth - 4, 4, SelectHintWidth, 32, 13,
                    align: TextAnchor.MiddleRight, color: Ui.Enough);

            x = 8;
            var ingredients = new List<string>();
            foreach (var stack in card.Inputs)
            {
                int have = Stock.Count(stack.Entry);
                // A negative count is treated as enough, and no count is shown in the ingredient
                // text.
                bool enough = have < 0 || have >= stack.Amount;
                Slot.Create(row.transform, x, SlotSize, SlotSize, false, Open, null).Show(stack.Entry, stack.Amount, enough ? Ui.Enough : Ui.Missing);
                var count = have < 0 ? "" : $" ({have})";
                ingredients.Add($"<color={(enough ? "#9be29b" : "#ff7070")}>{stack.Amount}× {stack.Entry.Name}{count}</color>");
                x += Cell;
            }
            // The arrow appears only when there are inputs.
            if (card.Inputs.Count > 0) { Ui.Label(row.transform, "→", x, SlotSize, 36, SlotSize, 24, align: TextAnchor.MiddleCenter); x += SlotSize; }
            foreach (var stack in card.Outputs)
            {
                Slot.Create(row.transform, x, SlotSize, SlotSize, false, Open, null).Show(stack.Entry, stack.Amount);
                x += Cell;
            }

            var texts = card.Notes.Where(n => !string.IsNullOrEmpty(n));
            // The ingredient summary goes before the notes.
            if (ingredients.Count > 0) texts = texts.Prepend(string.Join(", ", ingredients));
            BestFit(Ui.Label(row.transform, string.Join("  ·  ", texts), 8, 84, innerWidth - Pad, 38, 14,
                align: TextAnchor.UpperLeft, color: Ui.Muted), 14);
        }

        // A recipe card is selectable while the crafting panel is open at the
        // station the recipe needs at its quality; a recipe that needs no
        // station only when it is not an upgrade.
        private static bool CanSelect(RecipeCard card)
        {
            var player = Player.m_localPlayer;
            if (card.Recipe == null || player == null || !InventoryGui.IsVisible()) return false;
            // A quality of 0 is looked up as quality 1.
            var station = card.Recipe.GetRequiredStation(Mathf.Max(1, card.Quality));
            // A recipe with no station is selectable only when it isn't an upgrade.
            if (!station) return card.Quality <= 1;
            var current = player.GetCurrentCraftingStation();
            // Stations are compared by name, not by instance.
            return current && current.m_name == station.m_name;
        }

        // Selects the card in the open crafting panel, switching to the
        // crafting or upgrade tab as needed. The upgrade list is matched on
        // both recipe and from-quality, since one recipe can upgrade several
        // ways.
        private static void Select(RecipeCard card)
        {
            var gui = InventoryGui.instance;
            if (!gui || !CanSelect(card)) { Message("Stand at the right station to select this recipe."); return; }

            // Quality above 1 marks an upgrade.
            bool upgrade = card.Quality > 1;
            bool onTab = upgrade ? gui.InUpradeTab() : gui.InCraftTab();
            if (!onTab)
            {
                // The station may not offer the tab at all.
                bool offered = (upgrade ? gui.m_tabUpgrade : gui.m_tabCraft).gameObject.activeSelf;
                if (!offered) { Message(upgrade ? "This station can't upgrade." : "This station can't craft."); return; }
                if (upgrade) gui.OnTabUpgradePressed();
                else gui.OnTabCraftPressed();
            }

            var list = gui.m_availableRecipes;
            // An upgrade card of quality q matches the list entry for the item at quality q - 1. A
            // quality-3 card picks the entry upgrading from 2.
            int index = list.FindIndex(p => p.Recipe == card.Recipe &&
                (!upgrade || (p.ItemData != null && p.ItemData.m_quality == card.Quality - 1)));
            // Fall back to any entry of the recipe when no entry has the exact from-quality.
            if (index < 0 && upgrade) index = list.FindIndex(p => p.Recipe == card.Recipe);
            if (index < 0)
            {
                Message(upgrade ? "Not in upgrades: item missing from inventory or station level too low."
                                : "Not in crafting: you don't know this recipe yet.");
                return;
            }
            gui.SetRecipe(index, true);
        }

        private static void Message(string text)
        {
            if (Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }
    }
}
