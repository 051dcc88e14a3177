using UnityEngine;
using UnityEngine.EventSystems;
using System;

namespace RecipeBrowser;

// Reports mouse wheel steps: -1 for up, 1 for down.
internal sealed class ScrollArea : MonoBehaviour, IScrollHandler
{
    public Action<int> Scrolled;

    public void OnScroll(PointerEventData eventData)
    {
        // A zero y, such as a sideways swipe, is no step.
        if (eventData.scrollDelta.y != 0)
        {
            Scrolled?.Invoke(eventData.scrollDelta.y > 0 ? -1 : 1);
        }
    }
}
