/*
 * Drives the recipe browser from the game's frame loop. Each Update requires a local player and a
 * visible inventory, rebuilds the catalog when the item database changes, and after a short settle
 * delay fits a layout and creates the browser over the inventory. Key presses then act on the
 * entry under the cursor. That entry is looked for in the browser's slots, the player or container
 * grid, or the crafting list. Static fields carry state from Update to two ZInput postfixes: one
 * hides Escape from the game while a recipe is open, and the other drops the movement buttons
 * while an action key is held over an item.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RecipeBrowser
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class Plugin : BaseUnityPlugin
    {
        private const string PluginGUID = "DraraRix.RecipeBrowser";
        private const string PluginName = "RecipeBrowser";
        private const string PluginVersion = "1.0.2";

        private ConfigEntry<KeyboardShortcut> recipesKey;
        private ConfigEntry<KeyboardShortcut> usagesKey;
        private ConfigEntry<KeyboardShortcut> bookmarkKey;
        private ConfigEntry<KeyboardShortcut> backKey;
        private ConfigEntry<KeyboardShortcut> collapseKey;
        private ConfigEntry<int> rows;

        private Bookmarks bookmarks;
        private Catalog catalog;
        private ObjectDB catalogSource;
        private Browser browser;

        private const float SettleDelay = 0.15f; // lets the inventory lay out at open
        /// <summary>
        /// Seconds to wait after a failed catalog build before the next attempt; retryAt starts at
        /// zero, so the first build is tried at once.
        /// </summary>
        private const float RetryDelay = 10f;
        private float retryAt;

        private Layout layout;
        /// <summary>
        /// Negative means the inventory is not open yet; the first visible frame stamps it with
        /// Time.time.
        /// </summary>
        private float openedAt = -1f;
        /// <summary>
        /// These three are static because the nested Harmony patch classes, which are static, read
        /// them; a frame of -1 never matches Time.frameCount.
        /// </summary>
        private static Entry hoveredEntry;
        private static bool recipeOpen;
        private static int escapeConsumedFrame = -1;

        // Keys that act on a hovered item, for SuppressMovementWhileActing.
        private static KeyCode[] actionKeys = new KeyCode[0];

        private void Awake()
        {
            Jotunn.Utils.ModQuery.Enable();

            recipesKey = Config.Bind("Keys", "Recipes", new KeyboardShortcut(KeyCode.R),
                "Recipes for the item under the cursor.");
            usagesKey = Config.Bind("Keys", "Usages", new KeyboardShortcut(KeyCode.U),
                "Where the item under the cursor is used.");
            bookmarkKey = Config.Bind("Keys", "Bookmark", new KeyboardShortcut(KeyCode.A),
                "Bookmarks the item under the cursor; in the bookmarks panel removes it.");
            backKey = Config.Bind("Keys", "Back", new KeyboardShortcut(KeyCode.Backspace));
            collapseKey = Config.Bind("Keys", "Collapse", new KeyboardShortcut(KeyCode.Y),
                "Collapses or expands the panels (only with the inventory open).");
            DataConfig.Bind(Config);
            UiConfig.Bind(Config);
            // Read only when a layout is fitted, and the layout is cleared whenever the inventory
            // hides, so a new row count shows on the next open.
            rows = Config.Bind("Display", "Rows", 5, new ConfigDescription("Number of rows in the bottom panels.",
                new AcceptableValueRange<int>(2, 10)));

            // Applies the nested patch classes of this assembly.
            new Harmony(PluginGUID).PatchAll();

            Browser.Log = Logger.LogInfo;
            bookmarks = new Bookmarks(
                System.IO.Path.Combine(Paths.ConfigPath, PluginGUID + ".bookmarks.txt"));
        }

        private void Update()
        {
            if (DataConfig.ScanLocations.Value && Player.m_localPlayer && ZoneSystem.instance)
            {
                Locations.EnsureStarted(this);
            }

            // Clearing hoveredEntry and recipeOpen stops both patches from acting while the
            // inventory is closed. Resetting openedAt and layout makes the next open wait and fit
            // again.
            if (!Player.m_localPlayer || !InventoryGui.IsVisible() || !GUIManager.CustomGUIFront)
            {
                hoveredEntry = null;
                recipeOpen = false;
                openedAt = -1f;
                layout = null;
                if (browser != null && browser.Alive)
                {
                    browser.SetVisible(false);
                }
                return;
            }

            ObjectDB db = ObjectDB.instance;
            if (!db || !ZNetScene.instance)
            {
                return;
            }

            // Rebuilds on a missing catalog, a different ObjectDB instance or a stale one,
            // throttled by retryAt after failures. A failed rebuild leaves any older catalog in
            // use.
            if (catalog == null || catalogSource != db || catalog.IsStale(db))
            {
                if (Time.time >= retryAt)
                {
                    RebuildCatalog(db);
                }
            }
            if (catalog == null)
            {
                return;
            }

            if (openedAt < 0f)
            {
                openedAt = Time.time;
            }
            if (layout == null)
            {
                // Example: the inventory becomes visible at 12.00; frames before 12.15 return
                // here, and the first frame at or after 12.15 fits the layout.
                if (Time.time - openedAt < SettleDelay)
                {
                    return;
                }
                RectTransform front = (RectTransform)GUIManager.CustomGUIFront.transform;
                layout = Layout.Fit(InventoryGui.instance, front, rows.Value);
                // A browser built for another layout is destroyed rather than reused.
                if (browser != null && browser.Alive && browser.Layout != layout)
                {
                    browser.Destroy();
                    browser = null;
                }
                if (browser == null || !browser.Alive)
                {
                    browser = new Browser(catalog, bookmarks, front, layout);
                }
            }
            // Also reached after RebuildCatalog drops the browser while a layout is kept. Clearing
            // the layout makes the next frame fit it again and build a new browser.
            if (browser == null || !browser.Alive)
            {
                layout = null;
                return;
            }

            // ResetLayout runs on every frame for as long as the option stays on.
            if (UiConfig.ResetLayout.Value)
            {
                browser.ResetLayout();
            }
            browser.SetVisible(true);
            browser.Tick();

            // Escape closes the inspected recipe instead of the inventory.
            if (browser.IsRecipeOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                // Close clears IsRecipeOpen, so the frame number lets the Escape patch keep
                // swallowing the key for the rest of this frame.
                escapeConsumedFrame = Time.frameCount;
                browser.Close();
            }
            recipeOpen = browser.IsRecipeOpen;

            // While text is being typed, no shortcut is handled, so the bound letters go to the
            // text field. A null hoveredEntry also lifts the movement suppression.
            if (browser.IsTyping || OtherTextInputFocused())
            {
                hoveredEntry = null;
                return;
            }

            if (backKey.Value.IsDown())
            {
                browser.Back();
            }
            if (collapseKey.Value.IsDown())
            {
                browser.ToggleCollapsed();
            }

            Entry entry = hoveredEntry = HoveredEntry();
            // Rebuilt every frame so rebinding takes effect at once; only the main keys are kept,
            // and their modifiers play no part in the movement patch.
            actionKeys = new[] { recipesKey, usagesKey, bookmarkKey }
                .Select(k => k.Value.MainKey).ToArray();
            if (entry == null)
            {
                return;
            }

            if (recipesKey.Value.IsDown())
            {
                browser.Open(entry, View.Recipes);
            }
            if (usagesKey.Value.IsDown())
            {
                browser.Open(entry, View.Usages);
            }
            if (bookmarkKey.Value.IsDown())
            {
                // True when the hovered slot sits in the bookmarks panel, where the key removes
                // the entry instead of adding it.
                browser.ToggleBookmark(entry, Slot.Hovered && Slot.Hovered.InBookmarks);
            }
        }

        private void RebuildCatalog(ObjectDB db)
        {
            try
            {
                // On an exception the catalog and catalogSource keep their old values, so Update
                // retries once retryAt has passed.
                catalog = new Catalog(db, ZNetScene.instance);
            }
            catch (Exception e)
            {
                Logger.LogError("Catalog build failed: " + e);
                retryAt = Time.time + RetryDelay;
                return;
            }
            catalogSource = db;
            // On success the stock cache is invalidated and the browser dropped, because it was
            // built over the old catalog.
            Stock.Invalidate();
            if (browser != null && browser.Alive)
            {
                browser.Destroy();
            }
            browser = null;
        }

        /// <summary>The item under the cursor, or null: in the browser panels, in the
        /// player inventory or the container, or among the recipes offered by the
        /// crafting station.</summary>
        private Entry HoveredEntry()
        {
            // Checked in order: browser slots, then the player grid, then the container grid, then
            // the crafting list. The first hit wins.
            if (Slot.Hovered)
            {
                return Slot.Hovered.Entry;
            }

            InventoryGui gui = InventoryGui.instance;
            foreach (InventoryGrid grid in new[] { gui.m_playerGrid, gui.m_containerGrid })
            {
                // The container grid may be absent, and a hovered element may have no inventory
                // behind it.
                InventoryElement element = grid ? grid.GetHoveredElement() : null;
                if (element == null || grid.m_inventory == null)
                {
                    continue;
                }
                Vector2i pos = grid.GetElementPos(element);
                ItemDrop.ItemData data = grid.m_inventory.GetItemAt(pos.x, pos.y);
                // Items without a drop prefab are skipped; catalog.Find may still return null for
                // a name it does not hold.
                if (data?.m_dropPrefab)
                {
                    return catalog.Find(data.m_dropPrefab.name);
                }
            }

            foreach (InventoryGui.RecipeDataPair pair in gui.m_availableRecipes)
            {
                // Crafting rows carry no hover state here, so each row is hit-tested against the
                // pointer.
                if (pair.InterfaceElement && pair.Recipe && pair.Recipe.m_item
                    && IsPointerOver((RectTransform)pair.InterfaceElement.transform))
                {
                    return catalog.Find(pair.Recipe.m_item.name);
                }
            }

            return null;
        }

        private static bool OtherTextInputFocused()
        {
            // Covers TextMeshPro and legacy UI input fields, then the chat, the console and the
            // game's text input dialog.
            GameObject selected = EventSystem.current
                ? EventSystem.current.currentSelectedGameObject : null;
            if (selected)
            {
                TMP_InputField tmp = selected.GetComponent<TMP_InputField>();
                if (tmp && tmp.isFocused)
                {
                    return true;
                }
                InputField legacy = selected.GetComponent<InputField>();
                if (legacy && legacy.isFocused)
                {
                    return true;
                }
            }

            return (Chat.instance && Chat.instance.HasFocus())
                || Console.IsVisible() || TextInput.IsVisible();
        }

        private static bool IsPointerOver(RectTransform rect)
        {
            // Moves the pointer into the rectangle's local space so the test matches the element's
            // on-screen position and scale.
            return rect.rect.Contains(rect.InverseTransformPoint(ZInput.pointerPosition));
        }

        /// <summary>Escape first closes the inspected recipe (or, in the same frame,
        /// swallows the key).</summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyDown), typeof(KeyCode), typeof(bool))]
        private static class EscapeClosesRecipeFirst
        {
            /// <summary>
            /// Runs after ZInput.GetKeyDown; forcing the result to false keeps the game from
            /// closing the inventory on this Escape.
            /// </summary>
            private static void Postfix(KeyCode key, ref bool __result)
            {
                if (__result && key == KeyCode.Escape
                    && (recipeOpen || escapeConsumedFrame == Time.frameCount))
                {
                    __result = false;
                }
            }
        }

        /// <summary>Suppresses the movement buttons while an action key is held over
        /// an item.</summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton), typeof(string))]
        private static class SuppressMovementWhileActing
        {
            private static readonly string[] Movement = { "Forward", "Backward", "Left", "Right" };

            /// <summary>
            /// Example: W and R held with the cursor over an item make GetButton("Forward") return
            /// false, while other button names pass through.
            /// </summary>
            private static void Postfix(string name, ref bool __result)
            {
                // Any held action key counts, whether or not its press opened anything.
                if (__result && hoveredEntry != null && actionKeys.Any(Input.GetKey)
                    && Movement.Contains(name))
                {
                    __result = false;
                }
            }
        }
    }
}
