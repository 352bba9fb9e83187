/*
 * Supplies the colours, procedurally built sprites and layout helpers for the mod's own windows.
 * Widgets are created through Rect, which parents a new GameObject, and most are positioned by
 * Place, which takes the element's centre measured from the parent's top-left with y growing
 * downward. Styling is borrowed from live game panels: Named and FindBackground pick an Image, and
 * Fill, Divider and CopyLook copy its look, falling back to a flat colour when there is none. Both
 * icon sprites are built on first access and cached in static fields.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneNo.UI;

/// <summary>Palette and styling for owned UI windows.</summary>
internal static class UiKit
{
    /// <summary>
    /// Gold is also the base for IconButton's normal and pressed tints, and Rule is Gold at 0.35
    /// alpha.
    /// </summary>
    internal static readonly Color Gold = new Color(1f, 0.79f, 0.43f, 1f);
    internal static readonly Color Parchment = new Color(0.92f, 0.86f, 0.74f, 1f);
    internal static readonly Color Dim = new Color(0.75f, 0.7f, 0.6f, 0.85f);
    internal static readonly Color Rule = new Color(1f, 0.79f, 0.43f, 0.35f);
    internal static readonly Color PanelFallback = new Color(0.11f, 0.09f, 0.075f, 0.97f);

    /// <summary>
    /// Cached sprites; the properties rebuild whenever the cache compares equal to null, which
    /// includes a destroyed sprite.
    /// </summary>
    private static Sprite s_transmogIcon;
    private static Sprite s_gearIcon;

    /// <summary>The transmog icon, built from an embedded alpha mask.</summary>
    internal static Sprite TransmogIcon =>
        s_transmogIcon != null ? s_transmogIcon : s_transmogIcon = EmbeddedSprite("BraneNo.transmog-icon.alpha");

    /// <summary>A cog with eight teeth and a hub bore, drawn at 64px.</summary>
    internal static Sprite GearIcon => s_gearIcon != null ? s_gearIcon : s_gearIcon = DrawGear(64);

    /// <summary>Raw byte masks (square, any size): each byte is one pixel's alpha over white.</summary>
    private static Sprite EmbeddedSprite(string resource)
    {
        using System.IO.Stream s = typeof(UiKit).Assembly.GetManifestResourceStream(resource);
        // A missing resource yields null, so the TransmogIcon property retries on its next access.
        if (s == null)
            return null;
        byte[] bytes = new byte[s.Length];
        s.Read(bytes, 0, bytes.Length);
        // The edge is the square root of the byte count, so 4096 bytes give 64×64; SetPixels32
        // fills rows starting from the texture's bottom row.
        int edge = Mathf.RoundToInt(Mathf.Sqrt(bytes.Length));
        var pixels = new Color32[edge * edge];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = new Color32(255, 255, 255, bytes[i]);
        var texture = new Texture2D(edge, edge, TextureFormat.RGBA32, false)
        {
            name = resource, wrapMode = TextureWrapMode.Clamp,
        };
        texture.SetPixels32(pixels);
        texture.Apply();
        // Pivot at the sprite's centre.
        return Sprite.Create(texture, new Rect(0f, 0f, edge, edge), new Vector2(0.5f, 0.5f));
    }

    /// <summary>The gear as a mask: distance-fielded edges (linear falloff across one pixel)
    /// give the anti-aliasing.</summary>
    private static Sprite DrawGear(int size)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "BraneNoGear", wrapMode = TextureWrapMode.Clamp,
        };
        var pixels = new Color32[size * size];
        // The centre lies between the middle pixels, 31.5 for size 64, so the shape is symmetric.
        float c = (size - 1) / 2f;
        // Radii are fractions of the size: at 64 px, tooth tips reach 30.08, the rim between teeth
        // 23.04, and the bore 9.6.
        float outer = size * 0.47f, inner = size * 0.36f, bore = size * 0.15f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - c, dy = y - c;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                // cos(8θ) peaks eight times around the circle; where it exceeds 0.15 the pixel
                // lies in a tooth and uses the outer radius. That covers about 45% of the
                // circumference.
                float limit = Mathf.Cos(Mathf.Atan2(dy, dx) * 8f) > 0.15f ? outer : inner;
                // Each factor ramps from 0 to 1 across one pixel, giving 0.5 exactly on its edge:
                // the first trims the outline and the second cuts the bore.
                float a = Mathf.Clamp01(limit - r + 0.5f) * Mathf.Clamp01(r - bore + 0.5f);
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        }
        texture.SetPixels32(pixels);
        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
    }

    /// <summary>An image-only button (no label): highlight/press tinting off the icon, the parent
    /// panel's own background behind it showing through the transparency.</summary>
    internal static Button IconButton(Transform parent, string name, Sprite icon, float x, float y,
        float size, System.Action onClick)
    {
        // Tints the icon through the button's ColorBlock. Normal is Gold at 85% and pressed is
        // Gold at 60%; selected equals normal, so a clicked button does not stay highlighted.
        RectTransform rect = Rect(name, parent);
        Place(rect, x, y, size, size);
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = icon;
        image.preserveAspect = true;
        image.color = Color.white;
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        ColorBlock colors = button.colors;
        colors.normalColor = new Color(Gold.r * 0.85f, Gold.g * 0.85f, Gold.b * 0.85f, 1f);
        colors.highlightedColor = new Color(1f, 0.92f, 0.7f, 1f);
        colors.pressedColor = new Color(Gold.r * 0.6f, Gold.g * 0.6f, Gold.b * 0.6f, 1f);
        colors.selectedColor = colors.normalColor;
        button.colors = colors;
        button.onClick.AddListener(() => onClick());
        return button;
    }

    internal static RectTransform Rect(string name, Transform parent)
    {
        // SetParent with worldPositionStays false keeps local values, so later placement is
        // relative to the parent.
        var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        rect.SetParent(parent, false);
        return rect;
    }

    internal static void Place(RectTransform rect, float x, float y, float width, float height)
    {
        // Anchors at the parent's top-left with a centred pivot, and y is negated so callers pass
        // downward distances. For example, Place(r, 235, 28, 430, 30) centres a 430×30 box 235 px
        // right of and 28 px below that corner.
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = new Vector2(x, -y);
    }

    internal static TMP_Text Text(Transform parent, TMP_Text template, string value, float size,
        Color color, TextAlignmentOptions align)
    {
        RectTransform rect = Rect("Text", parent);
        // Born inactive: TMP seeds its font asset during OnEnable, so the font is set before the
        // component comes alive.
        rect.gameObject.SetActive(false);
        var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        // Without a template, no font or material is assigned here.
        if (template != null)
        {
            text.font = template.font;
            text.fontSharedMaterial = template.fontSharedMaterial;
        }
        rect.gameObject.SetActive(true);
        text.fontSize = size;
        text.color = color;
        text.alignment = align;
        // No wrapping and overflow allowed, so long strings run past the rect; labels do not catch
        // clicks.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;
        text.text = value;
        return text;
    }

    /// <summary>Background detection: the best-scoring child Image covering at least half the
    /// panel, board-like sprite names preferred. Mask sprites, selection highlights, tinted images
    /// and anything inside an inventory grid or a button are skipped.</summary>
    internal static Image FindBackground(RectTransform panel)
    {
        if (panel == null)
            return null;
        // The area is clamped to at least 1 so a zero-sized panel does not divide by zero.
        Rect pr = panel.rect;
        float area = Mathf.Max(1f, pr.width * pr.height);
        Image best = null;
        float bestScore = 0f;
        foreach (Image candidate in panel.GetComponentsInChildren<Image>(true))
        {
            if (candidate.sprite == null || candidate.color.a < 0.5f)
                continue;
            string spriteName = candidate.sprite.name.ToLowerInvariant();
            // Every RGB channel must be at least 0.8, so tinted images drop out; names are
            // compared in lower case.
            if (spriteName.Contains("mask") || candidate.name.ToLowerInvariant().Contains("selected")
                || candidate.color.r < 0.8f || candidate.color.g < 0.8f || candidate.color.b < 0.8f)
                continue;
            if (candidate.GetComponentInParent<InventoryGrid>() != null)
                continue;
            if (candidate.GetComponentInParent<Button>() != null)
                continue;
            Rect r = candidate.rectTransform.rect;
            // Cover is the candidate's area over the panel's; a 400×300 image in a 400×400 panel
            // covers 0.75.
            float cover = r.width * r.height / area;
            if (cover < 0.5f)
                continue;
            // Cover counts up to 1.1, plus 0.6 for a board-like sprite name, so 0.75 cover named
            // "wood" scores 1.35 and beats an unnamed full cover at 1.0. A strict comparison keeps
            // the first of equal scores.
            float score = Mathf.Min(cover, 1.1f) + (LooksLikeBoard(spriteName) ? 0.6f : 0f);
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>The Image of a named child, if it has a sprite.</summary>
    internal static Image Named(RectTransform panel, string path)
    {
        // Returns null for a null panel, a missing child, a child without an Image, or an Image
        // without a sprite.
        Transform found = panel != null ? panel.Find(path) : null;
        Image image = found != null ? found.GetComponent<Image>() : null;
        return image != null && image.sprite != null ? image : null;
    }

    /// <summary>A same-styled decorative layer (the vanilla frames stack several darkened skins).</summary>
    internal static Image Fill(Transform parent, string name, Image source, float margin)
    {
        // Stretches over the parent and extends margin pixels past each side.
        RectTransform rect = Rect(name, parent);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(-margin, -margin);
        rect.offsetMax = new Vector2(margin, margin);
        var image = rect.gameObject.AddComponent<Image>();
        // With no source the layer becomes fully transparent.
        CopyLook(image, source, Color.clear);
        image.raycastTarget = false;
        return image;
    }

    /// <summary>A divider styled from a template image, or a plain rule line without one.</summary>
    internal static Image Divider(Transform parent, Image template, float x, float y, float width)
    {
        if (template == null)
            return Line(parent, x, y, width, 2f, Rule);
        RectTransform rect = Rect("Divider", parent);
        // The height comes from the template's rect when it is above 1 px, else 18 px.
        Place(rect, x, y, width, template.rectTransform.rect.height > 1f ? template.rectTransform.rect.height : 18f);
        var image = rect.gameObject.AddComponent<Image>();
        // The template is non-null here, so CopyLook takes its colour rather than Rule.
        CopyLook(image, template, Rule);
        image.raycastTarget = false;
        return image;
    }

    private static bool LooksLikeBoard(string name)
    {
        // Lower-cases the name itself, so callers need not.
        name = name.ToLowerInvariant();
        return name.Contains("wood") || name.Contains("panel") || name.Contains("bkg") || name.Contains("background");
    }

    /// <summary>One line per child Image (path, sprite, rect, type, color) for diagnostics.</summary>
    internal static string DescribeImages(RectTransform panel)
    {
        var sb = new System.Text.StringBuilder();
        if (panel == null)
            return "(none)";
        // Each image adds a line starting with a line break and two spaces, so the text begins
        // with a break, and a panel without images gives an empty string.
        foreach (Image image in panel.GetComponentsInChildren<Image>(true))
        {
            Rect r = image.rectTransform.rect;
            sb.Append("\n  ").Append(Path(image.transform, panel))
                .Append(" | sprite=").Append(image.sprite != null ? image.sprite.name : "-")
                .Append(" | ").Append(r.width.ToString("0")).Append('x').Append(r.height.ToString("0"))
                .Append(" | type=").Append(image.type)
                .Append(" | color=").Append(ColorUtility.ToHtmlStringRGBA(image.color));
        }
        return sb.ToString();
    }

    private static string Path(Transform t, Transform root)
    {
        // Prepends parent names until it reaches root, whose own name is included, or the top of
        // the hierarchy.
        string p = t.name;
        while (t != root && t.parent != null)
        {
            t = t.parent;
            p = t.name + "/" + p;
        }
        return p;
    }

    internal static void CopyLook(Image target, Image source, Color fallback)
    {
        if (source == null)
        {
            target.color = fallback;
            return;
        }
        // Copies sprite, slicing type, material, colour and pixels-per-unit multiplier, so sliced
        // borders render at the source's scale.
        target.sprite = source.sprite;
        target.type = source.type;
        target.material = source.material;
        target.color = source.color;
        target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
    }

    internal static Image Line(Transform parent, float x, float y, float width, float height, Color color)
    {
        // A plain coloured rectangle with no sprite that does not catch clicks.
        RectTransform rect = Rect("Line", parent);
        Place(rect, x, y, width, height);
        var image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }
}
