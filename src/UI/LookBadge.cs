using UnityEngine;
using UnityEngine.UI;

namespace BraneNo.UI
{
    // Top-left marker on the cell an alternate look is stored for, so a dye, gilding
    // or region variant on a piece or weapon is not forgotten.
    // Hidden while the look is the original, so it stays rare and meaningful when seen.
    internal static class LookBadge
    {
        /// <summary>
        /// Looked up by name under the cell, so Build runs once per cell and later calls only
        /// toggle it.
        /// </summary>
        private const string Name = "MGH_LookSparkle";

        private static readonly Color Glow = new Color(1f, 0.93f, 0.66f, 1f);
        private static readonly Color Core = new Color(1f, 1f, 0.92f, 1f);

        internal static void Show(Transform element, string look)
        {
            Transform existing = element.Find(Name);
            // Only null hides the badge; any other value shows it.
            if (look == null)
            {
                if (existing != null && existing.gameObject.activeSelf)
                    existing.gameObject.SetActive(false);
                return;
            }
            if (existing == null)
                existing = Build(element);
            if (!existing.gameObject.activeSelf)
                existing.gameObject.SetActive(true);
        }

        // Four-point star: a small diamond core and two long, thin rays, one vertical and
        // one horizontal. Every piece carries Image.raycastTarget=false: a
        // transparent-but-clickable badge eats the pointer and the reveal tooltip goes
        // quiet over any star smaller than its rect.
        private static Transform Build(Transform element)
        {
            // The star is 26% of the cell width, never under 10 px. A 64 px cell gives 16.64, a 46
            // px cell 11.96. The cell must be a RectTransform or the cast throws.
            var size = Mathf.Max(10f, ((RectTransform)element).rect.width * 0.26f);
            var root = UiKit.Rect(Name, element);
            root.anchorMin = root.anchorMax = new Vector2(0f, 1f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(size, size);
            // The centre sits 0.62 × size in from the top-left corner, so the star's edge is 0.12
            // × size inside it. At size 16.64 that is about 2 px.
            root.anchoredPosition = new Vector2(size * 0.62f, -size * 0.62f);

            Ray(root, size, true);
            Ray(root, size, false);

            // The core is built after the rays so it draws over their crossing.
            var core = UiKit.Rect("Core", root);
            core.anchorMin = core.anchorMax = new Vector2(0.5f, 0.5f);
            core.pivot = new Vector2(0.5f, 0.5f);
            core.sizeDelta = new Vector2(size * 0.20f, size * 0.20f);
            core.localRotation = Quaternion.Euler(0f, 0f, 45f);
            var coreImage = core.gameObject.AddComponent<Image>();
            coreImage.color = Core;
            coreImage.raycastTarget = false;

            // Last sibling so it draws above the cell's icon.
            root.SetAsLastSibling();
            return root;
        }

        // One square rotated 45° inside a pivot that is squashed along one axis, which
        // turns the diamond into a long, thin needle.
        private static void Ray(RectTransform root, float size, bool vertical)
        {
            var pivot = UiKit.Rect(vertical ? "RayV" : "RayH", root);
            pivot.anchorMin = pivot.anchorMax = new Vector2(0.5f, 0.5f);
            pivot.pivot = new Vector2(0.5f, 0.5f);
            pivot.sizeDelta = new Vector2(size, size);
            // A scale of 0.28 on one axis leaves a needle 0.28 × size wide and size long.
            pivot.localScale = vertical ? new Vector3(0.28f, 1f, 1f) : new Vector3(1f, 0.28f, 1f);

            var shape = UiKit.Rect("Shape", pivot);
            shape.anchorMin = shape.anchorMax = new Vector2(0.5f, 0.5f);
            shape.pivot = new Vector2(0.5f, 0.5f);
            // 0.7071 ≈ 1/√2. A square of side size/√2 rotated 45° has a diagonal equal to size, so
            // its points touch the pivot's edges.
            float w = size * 0.7071f;
            shape.sizeDelta = new Vector2(w, w);
            shape.localRotation = Quaternion.Euler(0f, 0f, 45f);

            var image = shape.gameObject.AddComponent<Image>();
            image.color = Glow;
            image.raycastTarget = false;

            var shadow = shape.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.7f);
            shadow.effectDistance = new Vector2(0.8f, -0.8f);
        }
    }
}
