using UnityEngine;

namespace RecipeBrowser
{
    /// <summary>The game's own hover panel, cloned once the pointer has rested on
    /// an entry for a moment and destroyed when it moves on.</summary>
    internal sealed class Tooltip
    {
        /// <summary>
        /// Seconds of Time.time the pointer must rest on one entry before the panel appears.
        /// </summary>
        private const float Delay = 0.3f;
        private readonly GameObject prefab;
        private readonly RectTransform root;
        private GameObject shown;
        private Entry entry;
        private float hoveredSince;

        public Tooltip(GameObject prefab, RectTransform root)
        {
            this.prefab = prefab;
            this.root = root;
        }

        public void Update(Entry hovered)
        {
            // Any change, including to null, removes the panel and restarts the wait.
            if (hovered != entry)
            {
                Hide();
                entry = hovered;
                hoveredSince = Time.time;
            }
            // Without a prefab nothing is ever shown.
            if (entry == null || !prefab)
            {
                return;
            }
            if (!shown && Time.time - hoveredSince >= Delay)
            {
                Show();
            }
            if (!shown)
            {
                return;
            }
            // Follows the cursor and is kept inside the screen.
            shown.transform.position = Input.mousePosition;
            // Expects the prefab's first child to be the panel's RectTransform.
            Utils.ClampUIToScreen((RectTransform)shown.transform.GetChild(0));
        }

        public void Hide()
        {
            if (shown)
            {
                Object.Destroy(shown);
            }
            // Cleared even if Unity had already destroyed the object.
            shown = null;
        }

        private void Show()
        {
            // A fresh clone each time it appears; Hide destroys it again.
            shown = Object.Instantiate(prefab, root);
            SetText("Topic", entry.Name);
            SetText("Text", entry.Tooltip);
            // Last in the root, so it draws over the other panels.
            shown.transform.SetAsLastSibling();
            shown.SetActive(true);
        }

        private void SetText(string child, string text)
        {
            Transform node = Utils.FindChild(shown.transform, child, Utils.IterativeSearchType.DepthFirst);
            // A missing child is skipped, leaving the prefab's own text.
            if (node)
            {
                node.GetComponent<TMPro.TMP_Text>().text = Localization.instance.Localize(text);
            }
        }
    }
}
