/*
 * Lays out uGUI elements by their top-left corner, measured down from the parent's top edge, and
 * converts screen points into a root's local space. Rect, Label and Button all go through Place,
 * so they share its anchoring. Labels and buttons take the game's font and button style from
 * Jotunn's GUIManager.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RecipeBrowser
{
    /// <summary>Screen-space placement helpers. RectTransformUtility converts
    /// mouse positions through the parent canvas on its own.</summary>
    internal static class Ui
    {
        public static Camera CameraOf(Transform transform)
        {
            // Uses the root canvas, since that decides the render mode. An overlay canvas needs a
            // null camera for RectTransformUtility.
            Canvas canvas = transform.GetComponentInParent<Canvas>().rootCanvas;
            return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }

        public static Vector2 ScreenToLocal(RectTransform root, Vector2 screenPoint)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screenPoint,
                CameraOf(root), out Vector2 local);
            return local;
        }

        public static void PlaceLocal(RectTransform rect, RectTransform root, Vector2 local, Vector2 pivot)
        {
            // Anchoring at the root's pivot matches the origin of the point ScreenToLocal returns,
            // as long as rect is a child of root.
            rect.anchorMin = rect.anchorMax = root.pivot;
            rect.pivot = pivot;
            rect.anchoredPosition = local;
        }

        /// <summary>Top-left anchored at (x, y) measured from the parent's top edge.</summary>
        public static RectTransform Place(GameObject go, Transform parent, float x, float y, float width, float height)
        {
            RectTransform rect = go.transform as RectTransform;
            // Passing false keeps the rect's local values rather than preserving its world
            // position.
            rect.SetParent(parent, false);
            Vector2 corner = new Vector2(0f, 1f);
            rect.pivot = corner;
            rect.anchorMin = rect.anchorMax = corner;
            // Y is negated because positions below a top anchor are negative. For example, y = 30
            // sits 30 units under the top edge.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        public static GameObject Rect(string name, Transform parent, float x, float y, float width, float height)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            Place(go, parent, x, y, width, height);
            return go;
        }

        /// <summary>A text label in the game's display face, outlined in black.</summary>
        public static Text Label(Transform parent, string text, float x, float y, float width, float height,
            int size, TextAnchor align = TextAnchor.MiddleLeft, Color? color = null)
        {
            GameObject go = Rect("Label", parent, x, y, width, height);
            Text label = go.AddComponent<Text>();
            // Averia Serif Bold is the game's own display face.
            label.font = Jotunn.Managers.GUIManager.Instance.AveriaSerifBold;
            label.fontSize = size;
            label.alignment = align;
            label.color = color ?? Color.white;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            // Labels do not take raycasts, so they never block clicks meant for controls
            // underneath.
            label.raycastTarget = false;
            label.text = text;
            go.AddComponent<Outline>().effectColor = Color.black;
            return label;
        }

        public static Button Button(Transform parent, string text, float x, float y, float width, float height, Action onClick)
        {
            // Created at the origin, then placed and sized like any other rect.
            GameObject go = Jotunn.Managers.GUIManager.Instance.CreateButton(text, parent, Vector2.zero, Vector2.zero, Vector2.zero, width, height);
            Place(go, parent, x, y, width, height);
            Button button = go.GetComponent<Button>();
            // The wrapper adapts the plain Action to the button's click event.
            button.onClick.AddListener(() => onClick());
            return button;
        }

        /// <summary>Shared text colours.</summary>
        public static readonly Color Orange = new Color(1.0f, 0.63f, 0.24f);
        public static readonly Color Muted = new Color(0.75f, 0.75f, 0.75f);
        /// <summary>
        /// Enough and Missing are the green and red text tints.
        /// </summary>
        public static readonly Color Enough = new Color(0.6f, 0.9f, 0.6f);
        public static readonly Color Missing = new Color(1f, 0.45f, 0.45f);
    }
}
