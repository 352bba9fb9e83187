namespace BraneNo.UI;

using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Widget plumbing shared by the UI builders: one placement transform and simple prebuilt widgets,
// so the layout code stays about what it lays out instead of how Unity's anchors work.
internal static class UiKit
{
    // Gear-hold colour language: gold is "this is actionable" (clickable, currently selected),
    // parchment is glanceable content (counts), dim is the sub-text/captions.
    internal static readonly Color Gold = new(1f, 0.79f, 0.43f, 1f);
    /// <summary>
    /// Parchment shares gold's warmth but is paler, so counts read as content rather than as
    /// something to click.
    /// </summary>
    internal static readonly Color Parchment = new(0.92f, 0.86f, 0.74f, 1f);
    internal static readonly Color Dim = new(0.75f, 0.70f, 0.60f, 0.85f);
    /// <summary>
    /// The rule colour is gold at about a third opacity, a hairline that separates sections without
    /// looking clickable.
    /// </summary>
    internal static readonly Color Rule = new(1f, 0.79f, 0.43f, 0.35f);

    // Last-resort background when no game sprite could be borrowed — deep warm, like Valheim's
    // own panels.
    internal static readonly Color PanelFallback = new(0.11f, 0.09f, 0.075f, 0.97f);

    /// <summary>
    /// Both sprites are built lazily on first use and cached for the rest of the session; if the
    /// embedded resource is missing the null result is not cached, so it is looked up again each
    /// time.
    /// </summary>
    private static Sprite s_transmogIcon;
    private static Sprite s_gearIcon;

    // The mod's own iconography: an embedded white-on-alpha mask rendered as a sprite and
    // tinted at point of use, so it follows whatever gold the surface uses.
    internal static Sprite TransmogIcon => s_transmogIcon != null
        ? s_transmogIcon
        : s_transmogIcon = EmbeddedSprite("BraneNo.transmog-icon.alpha");

    // A plain toothed sigil, drawn in code.
    internal static Sprite GearIcon => s_gearIcon != null ? s_gearIcon : s_gearIcon = DrawGear(64);

    private static Sprite EmbeddedSprite(string resource)
    {
        // Returns null when the resource name is not in the assembly, and the caller then gets a
        // null sprite.
        using var stream = typeof(UiKit).Assembly.GetManifestResourceStream(resource);
        if (stream == null) return null;
        // The resource holds one alpha byte per pixel and no header, so its length must be a
        // perfect square: 4096 bytes gives a 64x64 texture.
        var bytes = new byte[stream.Length];
        // A single Read is trusted to fill the whole buffer, which holds for a manifest stream of
        // known length.
        stream.Read(bytes, 0, bytes.Length);
        int size = Mathf.RoundToInt(Mathf.Sqrt(bytes.Length));
        var pixels = new Color32[size * size];
        // Colour stays white so that Image.color tints the mask directly; only the alpha comes
        // from the data.
        for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, bytes[i]);
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = resource };
        tex.SetPixels32(pixels);
        tex.Apply();
        // Clamping stops edge pixels from wrapping round and bleeding into the opposite side when
        // sampled.
        tex.wrapMode = TextureWrapMode.Clamp;
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
    }

    private static Sprite DrawGear(int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "BraneNoGear" };
        var pixels = new Color32[size * size];
        // With size 64 the centre is 31.5, the tooth tips reach about 30 px, the roots 23 px, and
        // the hub hole has a radius of about 9.6 px.
        float centre = (size - 1) / 2f, outer = size * .47f, inner = size * .36f, hub = size * .15f;
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            float dx = x - centre, dy = y - centre;
            // Atan2 gives the angle in radians, so cos(8a) completes eight cycles in one turn, one
            // per tooth.
            float r = Mathf.Sqrt(dx * dx + dy * dy), a = Mathf.Atan2(dy, dx);
            // 8 teeth: the radius swells to the tip every second sector
            float edge = Mathf.Cos(a * 8f) > .15f ? outer : inner;
            // antialias both boundaries with a half-pixel ramp
            float alpha = Mathf.Clamp01(edge - r + .5f) * Mathf.Clamp01(r - hub + .5f);
            // Alpha is already clamped to 0..1, so the byte cast cannot overflow.
            pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255));
        }
        tex.SetPixels32(pixels);
        tex.Apply();
        tex.wrapMode = TextureWrapMode.Clamp;
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
    }

    // A square button with a sprite on it. The icon itself is the affordance, tinted gold — and
    // lifted on hover since there's no background to brighten.
    internal static Button IconButton(Transform parent, string name, Sprite icon, float x, float y, float size, System.Action onClick)
    {
        // The button has no backing frame; the sprite alone is the hit area and the tint target.
        var rect = Rect(name, parent);
        Place(rect, x, y, size, size);
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = icon;
        image.preserveAspect = true;
        image.color = Color.white;
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image; // the whole sprite is the button — no frame margin
        var colors = button.colors;
        // Normal is gold dimmed to 85 %, pressed to 60 %, and hover brightens towards a near-white
        // gold, so the state reads from the icon alone.
        colors.normalColor = new Color(Gold.r * .85f, Gold.g * .85f, Gold.b * .85f, 1f);
        colors.highlightedColor = new Color(1f, .92f, .70f, 1f);
        colors.pressedColor = new Color(Gold.r * .6f, Gold.g * .6f, Gold.b * .6f, 1f);
        // Selected matches normal so that a button clicked earlier does not stay lit after focus
        // moves on.
        colors.selectedColor = colors.normalColor;
        button.colors = colors;
        button.onClick.AddListener(() => onClick());
        return button;
    }

    internal static RectTransform Rect(string name, Transform parent)
    {
        var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        // Passing false keeps local values rather than world values, which is needed for a UI
        // child under a scaled canvas.
        rect.SetParent(parent, false);
        return rect;
    }

    // Anchors sit at the parent's top-left and the pivot at the centre, so (x, y) is the box's
    // centre measured right and down from that corner.
    internal static void Place(RectTransform rect, float x, float y, float width, float height)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(width, height);
        // Unity's y axis points up, so the y is negated to measure downward from the top edge.
        rect.anchoredPosition = new Vector2(x, -y);
    }

    internal static TMP_Text Text(Transform parent, TMP_Text template, string value, float size, Color color, TextAlignmentOptions align)
    {
        // Quiet until configured: a TMP component added to an *active* object builds its default
        // font asset, logs the SDF build, then Awake() bails on the missing template — so clone
        // first, configure inertly, and only then let it come alive.
        var rect = Rect("Text", parent);
        // Deactivating before AddComponent delays Awake until the font and material are set;
        // adding the component to an active object would run Awake immediately.
        rect.gameObject.SetActive(false);
        var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        if (template != null)
        {
            text.font = template.font;                       // share the game's SDF atlas…
            text.fontSharedMaterial = template.fontSharedMaterial; // …and its exact render
        }
        // Reactivating after the font is assigned lets Awake run with a valid font.
        rect.gameObject.SetActive(true);
        text.fontSize = size;
        text.color = color;
        text.alignment = align;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        // Labels never take raycasts, so they cannot block clicks meant for the widgets beneath
        // them.
        text.raycastTarget = false;
        text.text = value;
        return text;
    }

    // ── Geometry borrowing ─────────────────────────────────────────────────
    // Lay the new widgets over the game's own panel art instead of rebuilding it.

    // The most background-like image the subtree draws: prefer large opaque sprite frames named
    // like boards/panels ("wood", "bkg", …); never an inventory cell, button part, mask or
    // selection highlight.
    internal static Image FindBackground(RectTransform panel)
    {
        if (panel == null) return null;
        var rect = panel.rect;
        // Clamping to at least 1 avoids dividing by zero when the panel has not been laid out yet.
        float panelArea = Mathf.Max(1f, rect.width * rect.height);
        Image best = null;
        float bestScore = 0f;
        foreach (var image in panel.GetComponentsInChildren<Image>(true))
        {
            if (image.sprite == null || image.color.a < 0.5f) continue;
            // Inventory cells live under the grid and would otherwise outscore the frame by sheer
            // count and size.
            if (image.GetComponentInParent<InventoryGrid>() != null) continue;
            // …nor part of a button
            if (image.GetComponentInParent<Button>() != null) continue;
            if (image.sprite.name.ToLowerInvariant().Contains("mask")) continue;
            if (image.name.ToLowerInvariant().Contains("selected")) continue;
            // …and only images drawn close to untinted
            if (image.color.r < .8f || image.color.g < .8f || image.color.b < .8f) continue;
            var cell = image.rectTransform.rect;
            float fraction = cell.width * cell.height / panelArea;
            if (fraction < .5f) continue; // real frames span most of the panel
            // Biggest wins; board-like sprite names get a bonus.
            float score = Mathf.Min(fraction, 1.1f) + (LooksLikeBoard(image.sprite.name) ? .6f : 0f);
            // A strict comparison keeps the first image found when scores tie.
            if (score > bestScore) { bestScore = score; best = image; }
        }
        return best;
    }

    // A specific child image by path, if it draws a sprite.
    internal static Image Named(RectTransform panel, string path)
    {
        var node = panel != null ? panel.Find(path) : null;
        var image = node != null ? node.GetComponent<Image>() : null;
        // Returns null both for a missing node and for an Image that has no sprite, so callers can
        // fall back with one check.
        return image != null && image.sprite != null ? image : null;
    }

    private static bool LooksLikeBoard(string name)
    {
        name = name.ToLowerInvariant();
        return name.Contains("wood") || name.Contains("panel") || name.Contains("bkg") || name.Contains("background");
    }

    // Per-image summary of the subtree for the dev log.
    internal static string DescribeImages(RectTransform panel)
    {
        var sb = new System.Text.StringBuilder();
        // The builder is created before the null check, but a null panel still returns the fixed
        // marker.
        if (panel == null) return "(none)";
        foreach (var image in panel.GetComponentsInChildren<Image>(true))
        {
            var rect = image.rectTransform.rect;
            sb.Append("\n  ").Append(Path(image.transform, panel))
              .Append(" | sprite=").Append(image.sprite != null ? image.sprite.name : "-")
              .Append(" | ").Append(rect.width.ToString("0")).Append('x').Append(rect.height.ToString("0"))
              .Append(" | type=").Append(image.type)
              .Append(" | color=").Append(ColorUtility.ToHtmlStringRGBA(image.color));
        }
        return sb.ToString();
    }

    private static string Path(Transform t, Transform root)
    {
        string s = t.name;
        // The walk stops at the root or at the scene top, so a transform outside the panel still
        // yields a full path.
        while (t != root && t.parent != null) { t = t.parent; s = t.name + "/" + s; }
        return s;
    }

    // Adopt another image's sprite-frame treatment, or fall back to a flat tint.
    internal static void CopyLook(Image target, Image source, Color fallback)
    {
        if (source == null) { target.color = fallback; return; }
        target.sprite = source.sprite;
        target.type = source.type;
        target.material = source.material;
        target.color = source.color;
        // Copying the pixels-per-unit multiplier keeps sliced borders the same thickness as on the
        // source.
        target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
    }

    internal static Image Line(Transform parent, float x, float y, float width, float height, Color color)
    {
        var rect = Rect("Line", parent);
        Place(rect, x, y, width, height);
        var image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    // Borrow the game's header line when one is given — its sprite, material and colour — and use
    // a quiet 2px gold rule when there is none.
    internal static Image Divider(Transform parent, Image template, float x, float y, float width)
    {
        if (template == null) return Line(parent, x, y, width, 2, Rule);
        var rect = Rect("Divider", parent);
        // Template heights of 1 px or less fall back to 18 px, since a zero-height sliced sprite
        // would not draw.
        Place(rect, x, y, width, template.rectTransform.rect.height > 1 ? template.rectTransform.rect.height : 18);
        var image = rect.gameObject.AddComponent<Image>();
        CopyLook(image, template, Rule);
        image.raycastTarget = false;
        return image;
    }

    // Stretch a copy of the source's look over the whole parent, overhanging by margin on every side.
    internal static Image Fill(Transform parent, string name, Image source, float margin)
    {
        var rect = Rect(name, parent);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Negative min offsets and positive max offsets both push outward, so the fill overhangs
        // by the margin on all four sides.
        rect.offsetMin = new Vector2(-margin, -margin);
        rect.offsetMax = new Vector2(margin, margin);
        var image = rect.gameObject.AddComponent<Image>();
        // With no source the fill is transparent, not opaque, so it adds nothing visible.
        CopyLook(image, source, Color.clear);
        image.raycastTarget = false;
        return image;
    }
}
