// Stand-in for the Jotunn modding library's parts that the plug-in uses: the GUI manager's
// canvas, panels, buttons, input fields and input block, and the query of which mod added which
// prefab. A plain replacement built on the UI stand-in; not Jotunn.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Managers
{
    public sealed class GUIManager
    {
        private static GUIManager instance;
        private static int blocks;

        public static GUIManager Instance => instance ??= new GUIManager();

        /// <summary>The overlay canvas in front of the game's own UI; the host creates it.</summary>
        public static GameObject CustomGUIFront { get; set; }

        /// <summary>True while some caller holds game input blocked.</summary>
        public static bool IsInputBlocked => blocks > 0;

        /// <summary>Each true asks for the block and each false releases one request.</summary>
        public static void BlockInput(bool block) => blocks = System.Math.Max(0, blocks + (block ? 1 : -1));

        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, bool draggable)
        {
            GameObject panel = Create("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            panel.AddComponent<Image>().sprite = new Sprite { name = "woodpanel" };
            return panel;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height)
        {
            GameObject button = Create("Button", parent, anchorMin, anchorMax, position, width, height);
            button.AddComponent<Image>();
            button.AddComponent<Button>();
            Child<Text>("Text", button, text).alignment = TextAnchor.MiddleCenter;
            return button;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            GameObject field = Create("InputField", parent, anchorMin, anchorMax, position, width, height);
            field.AddComponent<Image>();
            InputField input = field.AddComponent<InputField>();
            input.contentType = contentType;
            input.textComponent = Child<Text>("Text", field, "");
            input.textComponent.fontSize = fontSize;
            Text placeholder = Child<Text>("Placeholder", field, placeholderText);
            placeholder.fontSize = fontSize;
            input.placeholder = placeholder;
            return field;
        }

        private static GameObject Create(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        /// <summary>A child that stretches over its parent.</summary>
        private T Child<T>(string name, GameObject parent, string text) where T : Text
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            T label = go.AddComponent<T>();
            label.font = AveriaSerifBold;
            label.raycastTarget = false;
            label.text = text;
            return label;
        }
    }
}

namespace Jotunn.Utils
{
    public interface IModPrefab
    {
        GameObject Prefab { get; }
        BepInPlugin SourceMod { get; }
    }

    /// <summary>Which mod added which prefab. Only prefabs added after Enable are known.</summary>
    public static class ModQuery
    {
        private sealed record ModPrefab(GameObject Prefab, BepInPlugin SourceMod) : IModPrefab;
        private static readonly List<IModPrefab> prefabs = new();
        private static bool enabled;

        public static void Enable() => enabled = true;

        /// <summary>Called by a mod, through the host, when it adds a prefab.</summary>
        public static void Add(GameObject prefab, BepInPlugin mod)
        {
            if (enabled) prefabs.Add(new ModPrefab(prefab, mod));
        }

        public static IEnumerable<IModPrefab> GetPrefabs() => prefabs.ToList();
    }
}
