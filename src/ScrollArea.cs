using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;

namespace RecipeBrowser;

// Reports mouse wheel steps: -1 for up, 1 for down.
internal sealed class ScrollArea : MonoBehaviour, IScrollHandler
{
    public Action<int> Scrolled;

    public void OnScroll(PointerEventData eventData)
    {
        // Any y of 0 or less, a zero delta included, reports 1.
        Scrolled?.Invoke(eventData.scrollDelta.y > 0 ? -1 : 1);
    }
}
