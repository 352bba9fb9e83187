using System.Collections.Generic;
using UnityEngine;

namespace BraneNo.UI
{
    // Swapping inventories has to put the inventory window away completely. It doesn't
    // live on one root canvas: the bars are children of TopLeft and BottomCenter canvases
    // (some with CanvasGroups of their own), the root canvas stays active behind the main
    // menu, and the hover/tooltip canvas is a separate small object. So: on every canvas
    // sibling of the player grid, use its own CanvasGroup when it has one and add one when
    // it doesn't. An existing group is restored to what it was; an added one is removed on
    // restore, so nothing the inventory listens on is touched and nothing is left behind.
    internal static class InventoryHider
    {
        /// <summary>
        /// Saved state for one hidden sibling. The Added flags decide whether Restore destroys a
        /// component or puts its old values back.
        /// </summary>
        private sealed class Entry
        {
            public CanvasGroup Group;
            public float Alpha;
            public bool Interactable;
            public bool Blocks;
            public bool GroupAdded;

            public Canvas Canvas;
            public bool CanvasEnabled;
            public bool CanvasAdded;
        }

        private static readonly List<Entry> s_hidden = new List<Entry>();

        internal static void Hide(RectTransform keep, params string[] alsoKeep)
        {
            // Only one hide can be active at a time. A second call before Restore does nothing, so
            // the saved values are never overwritten with the hidden ones (alpha 0).
            if (keep == null || keep.parent == null || s_hidden.Count > 0)
                return;
            foreach (Transform sibling in keep.parent)
            {
                // Inactive siblings are skipped, so Restore never touches them. Siblings named in
                // alsoKeep stay visible.
                if (sibling == keep || !sibling.gameObject.activeSelf || System.Array.IndexOf(alsoKeep, sibling.name) >= 0)
                    continue;
                var entry = new Entry();
                entry.Group = sibling.GetComponent<CanvasGroup>();
                entry.GroupAdded = entry.Group == null;
                if (entry.GroupAdded)
                    entry.Group = sibling.gameObject.AddComponent<CanvasGroup>();
                entry.Alpha = entry.Group.alpha;
                entry.Interactable = entry.Group.interactable;
                entry.Blocks = entry.Group.blocksRaycasts;
                entry.Group.alpha = 0f;
                entry.Group.interactable = false;
                entry.Group.blocksRaycasts = false;

                // The canvas is disabled as well as faded. When the sibling has none, one is added
                // only so it can be disabled, and it is destroyed again on restore.
                entry.Canvas = sibling.GetComponent<Canvas>();
                entry.CanvasAdded = entry.Canvas == null;
                if (entry.CanvasAdded)
                    entry.Canvas = sibling.gameObject.AddComponent<Canvas>();
                entry.CanvasEnabled = entry.Canvas.enabled;
                entry.Canvas.enabled = false;

                s_hidden.Add(entry);
                Plugin.Log.LogInfo("Gearhold hides window \"" + sibling.name + "\" (own CanvasGroup: " + (!entry.GroupAdded) + ", own Canvas: " + (!entry.CanvasAdded) + ")");
            }
        }

        internal static void Restore()
        {
            foreach (Entry entry in s_hidden)
            {
                // Null checks cover components Unity has destroyed since Hide, which compare equal
                // to null.
                if (entry.Canvas != null)
                {
                    if (entry.CanvasAdded) Object.Destroy(entry.Canvas);
                    else entry.Canvas.enabled = entry.CanvasEnabled;
                }
                if (entry.Group == null)
                    continue;
                if (entry.GroupAdded)
                    Object.Destroy(entry.Group);
                else
                {
                    entry.Group.alpha = entry.Alpha;
                    entry.Group.interactable = entry.Interactable;
                    entry.Group.blocksRaycasts = entry.Blocks;
                }
            }
            // Emptying the list is what lets the next Hide run.
            s_hidden.Clear();
        }
    }
}
