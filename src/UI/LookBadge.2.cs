using UnityEngine;
using UnityEngine.UI;

namespace BraneNo.UI
{

// Marks an equipment cell as holding a cosmetic. Drawn from plain images, one
// glowing four pointed cross.
internal static class LookBadge
{
    /// <summary>
    /// Looked up by this name under the cell, so it must stay unique among the cell's children.
    /// </summary>
    const string Name = "MGH_LookSparkle";

    static readonly Color Glow = new Color(1f, 0.93f, 0.66f, 1f);
    static readonly Color Core = new Color(1f, 1f, 0.92f, 1f);

    // built once per cell on first use, then only switched on and off
    internal static void Show(Transform element, string look)
    {
        Transform badge = element.Find(Name);
        // A null look hides the badge but keeps it for later reuse.
        if (look == null)
        {
            if (badge != null && badge.gameObject.activeSelf)
            {
                badge.gameObject.SetActive(false);
            }
            return;
        }
        if (badge == null)
        {
            badge = Build(element);
        }
        if (!badge.gameObject.activeSelf)
        {
            badge.gameObject.SetActive(true);
        }
    }

    static Transform Build(Transform element)
    {
        Rect rect = ((RectTransform)element).rect;
        // A quarter of the cell width, never below 10: a 70 wide cell gives about 18.2.
        float size = Mathf.Max(10f, rect.width * 0.26f);

        // top left corner of the cell
        RectTransform root = UiKit.Rect(Name, element);
        root.anchorMin = new Vector2(0f, 1f);
        root.anchorMax = new Vector2(0f, 1f);
        root.pivot = new Vector2(0.5f, 0.5f);
        root.sizeDelta = new Vector2(size, size);
        // The badge centre sits 0.62 of its size in from the top left, which keeps it inside the
        // cell.
        root.anchoredPosition = new Vector2(size * 0.62f, -size * 0.62f);

        Ray(root, size, true);
        Ray(root, size, false);

        RectTransform core = UiKit.Rect("Core", root);
        core.anchorMin = new Vector2(0.5f, 0.5f);
        core.anchorMax = new Vector2(0.5f, 0.5f);
        core.pivot = new Vector2(0.5f, 0.5f);
        core.sizeDelta = new Vector2(size * 0.2f, size * 0.2f);
        core.localRotation = Quaternion.Euler(0f, 0f, 45f);
        Image img = core.gameObject.AddComponent<Image>();
        img.color = Core;
        img.raycastTarget = false;

        // Drawn after the copied cell's own children, so it stays on top of the icon.
        root.SetAsLastSibling();
        return root;
    }

    static void Ray(RectTransform root, float size, bool vertical)
    {
        RectTransform arm = UiKit.Rect(vertical ? "RayV" : "RayH", root);
        arm.anchorMin = new Vector2(0.5f, 0.5f);
        arm.anchorMax = new Vector2(0.5f, 0.5f);
        arm.pivot = new Vector2(0.5f, 0.5f);
        arm.sizeDelta = new Vector2(size, size);

        // scale, never rotate the arm itself, or thickening an upright vertical ray
        // would tip it onto its side and cross it with the horizontal one.
        arm.localScale = vertical ? new Vector3(0.28f, 1f, 1f) : new Vector3(1f, 0.28f, 1f);

        RectTransform shape = UiKit.Rect("Shape", arm);
        shape.anchorMin = new Vector2(0.5f, 0.5f);
        shape.anchorMax = new Vector2(0.5f, 0.5f);
        shape.pivot = new Vector2(0.5f, 0.5f);
        // 0.7071 is 1 over the square root of two: the square turned 45 degrees then spans exactly
        // size corner to corner.
        shape.sizeDelta = new Vector2(size * 0.7071f, size * 0.7071f);
        shape.localRotation = Quaternion.Euler(0f, 0f, 45f);
        Image img = shape.gameObject.AddComponent<Image>();
        img.color = Glow;
        img.raycastTarget = false;

        Shadow shadow = shape.gameObject.AddComponent<Shadow>();
        shadow.effectColor = new Color(0f, 0f, 0f, 0.7f);
        shadow.effectDistance = new Vector2(0.8f, -0.8f);
    }
}
}
