/*
 * Supplies the overlay's shared colours, sprites and widget builders. Sprites come from three
 * sources, each cached in a static field or dictionary after it is first built: vanilla sprites
 * looked up by name among all loaded sprites, embedded alpha-only resources turned into white
 * textures, and a gear and a frame drawn in code. The builders create RectTransform children under
 * a parent. Place positions them from the parent's top-left corner, and Text copies its font from
 * a template. FindBackground, Named, Fill, Divider and CopyLook let new panels reuse the look of
 * an existing panel's images, with flat colours as fallbacks when no source image is found.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneNo.UI
{
    /// <summary>
    /// Small UI toolkit: vanilla sprite lookup, generated icons and frames,
    /// and helpers for building rects, text, buttons and panel backgrounds.
    /// </summary>
    internal static class UiKit
    {
        /// <summary>
        /// Shared palette. Rule is Gold at 35% alpha and is used for dividers and plain lines.
        /// FrameColor tints the white frame sprite.
        /// </summary>
        internal static readonly Color Gold = new Color(1f, 0.79f, 0.43f, 1f);
        internal static readonly Color Parchment = new Color(0.92f, 0.86f, 0.74f, 1f);
        internal static readonly Color Dim = new Color(0.75f, 0.7f, 0.6f, 0.85f);
        internal static readonly Color Rule = new Color(1f, 0.79f, 0.43f, 0.35f);
        internal static readonly Color PanelFallback = new Color(0.11f, 0.09f, 0.075f, 0.97f);
        internal static readonly Color FrameColor = new Color(0.86f, 0.66f, 0.3f, 0.85f);

        // Vanilla UI sprites by name: entries whose sprite has been destroyed
        // are found again on demand.
        private static readonly Dictionary<string, Sprite> s_vanillaSprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Embedded piece icons by name. A null result is stored too, but the lookup treats a
        /// stored null as absent, so a missing resource is tried again on every call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> s_pieceIcons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Lazily built sprites reused after their first build. A destroyed sprite compares equal
        /// to null under Unity's equality, so the getters rebuild it.
        /// </summary>
        private static Sprite s_transmogIcon;
        private static Sprite s_gearIcon;
        private static Sprite s_frameSprite;

        /// <summary>
        /// Returns the cached sprite while it is still alive. Otherwise it rescans every loaded
        /// Sprite and adds only names not already in the cache, so the first sprite seen under a
        /// name is the one kept. Every miss costs a full scan, including lookups for names that
        /// never exist.
        /// </summary>
        internal static Sprite VanillaSprite(string name)
        {
            Sprite found;
            if (s_vanillaSprites.TryGetValue(name, out found) && found)
            {
                return found;
            }

            // A destroyed sprite's key is dropped, so a live sprite of that name can take its place.
            s_vanillaSprites.Remove(name);
            // FindObjectsOfTypeAll also returns loaded assets that are not in any scene, which is
            // how UI sprites that are not currently shown are reached.
            foreach (Sprite candidate in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (candidate && !string.IsNullOrEmpty(candidate.name) && !s_vanillaSprites.ContainsKey(candidate.name))
                {
                    s_vanillaSprites[candidate.name] = candidate;
                }
            }

            return s_vanillaSprites.TryGetValue(name, out found) ? found : null;
        }

        /// <summary>
        /// UI material found by StyleField from its shader and material name and then reused. While
        /// it is null the search repeats on each call, and images keep their default material.
        /// </summary>
        private static Material s_litHud;

        /// <summary>Styles a field with the vanilla "text_field" sprite (sliced
        /// when it has borders) under the game's "lithud" UI material.
        /// Disabled fields are dimmed.</summary>
        internal static void StyleField(Image image, bool editable = true)
        {
            Sprite sprite = VanillaSprite("text_field");
            // Without the sprite, a flat dark fill is used instead, less opaque when the field is
            // not editable, and no material is applied.
            if (sprite == null)
            {
                image.sprite = null;
                image.color = new Color(0.08f, 0.05f, 0.02f, editable ? 0.75f : 0.4f);
                return;
            }

            image.sprite = sprite;
            // Nine-slicing needs borders defined on the sprite, so a borderless sprite is drawn
            // stretched as Simple.
            image.type = sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
            image.color = editable ? Color.white : new Color(1f, 1f, 1f, 0.55f);

            // The loop stops at the first material that matches both the shader name and the
            // material name.
            if (s_litHud == null)
            {
                foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (material != null && material.shader != null && material.shader.name == "Custom/LitGui" && material.name == "lithud")
                    {
                        s_litHud = material;
                        break;
                    }
                }
            }
            if (s_litHud != null)
            {
                image.material = s_litHud;
            }
        }

        /// <summary>
        /// Loaded lazily from its embedded alpha resource. The value may be null when the resource
        /// is absent, and each access then tries again.
        /// </summary>
        internal static Sprite TransmogIcon
        {
            get
            {
                return s_transmogIcon != null
                    ? s_transmogIcon
                    : (s_transmogIcon = EmbeddedSprite("BraneNo.transmog-icon.alpha"));
            }
        }

        /// <summary>Drawn gear icon.</summary>
        internal static Sprite GearIcon
        {
            // Drawn at 64 pixels square on first use and cached.
            get { return s_gearIcon != null ? s_gearIcon : (s_gearIcon = DrawGear(64)); }
        }

        /// <summary>Thin nine-sliced white outline, tinted at the call site.</summary>
        internal static Sprite FrameSprite()
        {
            if (s_frameSprite != null)
            {
                return s_frameSprite;
            }

            // The 12x12 texture has an opaque outer ring of pixels, a second ring at alpha
            // 110/255, and a transparent centre.
            Texture2D texture = new Texture2D(12, 12, TextureFormat.RGBA32, false);
            texture.name = "BraneNoFrame";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            Color32[] pixels = new Color32[144];
            for (int y = 0; y < 12; y++)
            {
                for (int x = 0; x < 12; x++)
                {
                    // ring is the pixel's distance to the nearest edge. For x=1, y=5 it is
                    // min(min(1,10), min(5,6)) = 1, which gives alpha 110.
                    int ring = Mathf.Min(Mathf.Min(x, 11 - x), Mathf.Min(y, 11 - y));
                    byte alpha = ring == 0 ? (byte)255 : ring == 1 ? (byte)110 : (byte)0;
                    pixels[y * 12 + x] = new Color32(255, 255, 255, alpha);
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();
            // A 3-pixel border on every side keeps both drawn rings in the corners and edges when
            // sliced, so only the transparent centre stretches.
            s_frameSprite = Sprite.Create(texture, new Rect(0, 0, 12, 12), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(3, 3, 3, 3));
            return s_frameSprite;
        }

        /// <summary>
        /// Adds a child that stretches over box and reaches margin units past it on every side; a
        /// negative margin insets it. The child draws the tinted frame, and raycasts are off so the
        /// frame never takes clicks meant for the box.
        /// </summary>
        internal static Image AddFrame(Transform box, float margin)
        {
            RectTransform rt = Rect("Frame", box);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(-margin, -margin);
            rt.offsetMax = new Vector2(margin, margin);

            Image image = rt.gameObject.AddComponent<Image>();
            image.sprite = FrameSprite();
            image.type = Image.Type.Sliced;
            image.color = FrameColor;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// The resource name is built from the piece name, and the result is cached per name.
        /// </summary>
        internal static Sprite PieceIcon(string name)
        {
            Sprite sprite;
            if (!s_pieceIcons.TryGetValue(name, out sprite) || sprite == null)
            {
                sprite = EmbeddedSprite("BraneNo.icon-" + name + ".alpha");
                s_pieceIcons[name] = sprite;
            }

            return sprite;
        }

        /// <summary>
        /// Reads an embedded resource of raw alpha bytes, one byte per pixel of a square, into a
        /// white sprite that takes its alpha from those bytes. Returns null when the resource is
        /// absent.
        /// </summary>
        private static Sprite EmbeddedSprite(string resource)
        {
            using (Stream stream = typeof(UiKit).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    return null;
                }

                byte[] alpha = new byte[stream.Length];
                stream.Read(alpha, 0, alpha.Length);
                // The side is the square root of the byte count: 4096 bytes give a 64x64 texture.
                int side = Mathf.RoundToInt(Mathf.Sqrt(alpha.Length));
                Color32[] pixels = new Color32[side * side];
                for (int i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = new Color32(255, 255, 255, alpha[i]);
                }

                Texture2D texture = new Texture2D(side, side, TextureFormat.RGBA32, false);
                texture.name = resource;
                texture.SetPixels32(pixels);
                texture.Apply();
                texture.wrapMode = TextureWrapMode.Clamp;
                return Sprite.Create(texture, new Rect(0, 0, side, side), new Vector2(0.5f, 0.5f));
            }
        }

        /// <summary>
        /// Renders an anti-aliased white gear with alpha. Each pixel's distance from the centre is
        /// tested against an outer limit and against the centre hole; the outer limit switches
        /// between tooth radius and root radius by angle.
        /// </summary>
        private static Sprite DrawGear(int size)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = "BraneNoGear";
            Color32[] pixels = new Color32[size * size];
            float center = (size - 1) / 2f;
            const int teeth = 8;
            float outer = size * 0.47f;
            float inner = size * 0.36f;
            float hole = size * 0.15f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    float angle = Mathf.Atan2(dy, dx);
                    // cos(8·angle) above 0.15 marks the eight teeth. At size 64 a tooth reaches
                    // radius 30.08, the root 23.04, and the hole is 9.6.
                    float limit = Mathf.Cos(angle * teeth) > 0.15f ? outer : inner;
                    // Each clamp fades over about one pixel around its edge. A pixel at radius
                    // 30.0 inside a tooth gets Clamp01(30.08 - 30 + 0.5) = 0.58 times Clamp01(30 -
                    // 9.6 + 0.5) = 1, so its alpha is 147.
                    float coverage = Mathf.Clamp01(limit - radius + 0.5f) * Mathf.Clamp01(radius - hole + 0.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(coverage * 255));
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();
            texture.wrapMode = TextureWrapMode.Clamp;
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Creates a square image button centred at (x, y) from the parent's top-left. The white
        /// icon takes the button's tint states. The selected tint equals the normal one, so a
        /// clicked button does not stay highlighted.
        /// </summary>
        internal static Button IconButton(Transform parent, string name, Sprite icon, float x, float y, float size, System.Action onClick)
        {
            RectTransform rt = Rect(name, parent);
            Place(rt, x, y, size, size);
            Image image = rt.gameObject.AddComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;
            image.color = Color.white;
            Button button = rt.gameObject.AddComponent<Button>();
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

        /// <summary>
        /// The GameObject is created with a RectTransform from the start. It is parented without
        /// keeping its world position, so it takes the parent's layout space.
        /// </summary>
        internal static RectTransform Rect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// Anchors to the parent's top-left corner with a centred pivot, so (x, y) places the
        /// element's centre, with y counted downward. For example, Place(rt, 10, 20, 40, 40) puts
        /// the centre 10 right of the corner and 20 below it.
        /// </summary>
        internal static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, -y);
        }

        internal static TMP_Text Text(Transform parent, TMP_Text template, string value, float size, Color color, TextAlignmentOptions align = TextAlignmentOptions.Center)
        {
            // Created inactive so the template's font is set before Awake runs.
            GameObject go = Rect("Text", parent).gameObject;
            go.SetActive(false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            if (template != null)
            {
                text.font = template.font;
                text.fontSharedMaterial = template.fontSharedMaterial;
            }
            go.SetActive(true);
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            // Text runs past its rect instead of wrapping or clipping. Raycasts are off so labels
            // never catch clicks.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            text.text = value;
            return text;
        }

        /// <summary>
        /// Picks the image most likely to be the panel's backdrop. It must be opaque enough, tinted
        /// near white, outside any InventoryGrid or Button, not a mask or selected marker, and at
        /// least half the panel's area. The highest score wins, the first one found on ties.
        /// Returns null when nothing qualifies.
        /// </summary>
        internal static Image FindBackground(RectTransform panel)
        {
            if (panel == null)
            {
                return null;
            }

            Rect bounds = panel.rect;
            // Clamped to 1 so a zero-size panel cannot cause a division by zero.
            float boundsArea = Mathf.Max(1f, bounds.width * bounds.height);

            Image best = null;
            float bestScore = 0f;
            foreach (Image image in panel.GetComponentsInChildren<Image>(true))
            {
                if (image.sprite == null || image.color.a < 0.5f)
                {
                    continue;
                }

                // Never copy slot frames or button graphics.
                if (image.GetComponentInParent<InventoryGrid>() != null || image.GetComponentInParent<Button>() != null)
                {
                    continue;
                }
                string spriteName = image.sprite.name.ToLowerInvariant();
                if (spriteName.Contains("mask") || image.name.ToLowerInvariant().Contains("selected"))
                {
                    continue;
                }

                Color color = image.color;
                // Images with any colour channel below 0.8 are skipped, so only near-white tints
                // can be copied.
                if (color.r < 0.8f || color.g < 0.8f || color.b < 0.8f)
                {
                    continue;
                }

                Rect rect = image.rectTransform.rect;
                float ratio = (rect.width * rect.height) / boundsArea;
                if (ratio < 0.5f)
                {
                    continue;
                }

                // Score is the area ratio capped at 1.1, plus 0.6 for a board-like sprite name.
                // For example, an image at 0.9 of the panel's area whose sprite name contains
                // "wood" scores 1.5, which beats a plain image at 1.2 of the area, capped at 1.1.
                float score = Mathf.Min(ratio, 1.1f) + (LooksLikeBoard(image.sprite.name) ? 0.6f : 0f);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = image;
                }
            }

            return best;
        }

        /// <summary>
        /// Finds a descendant by a path relative to panel and returns its Image only when it has a
        /// sprite; otherwise returns null.
        /// </summary>
        internal static Image Named(RectTransform panel, string path)
        {
            Transform t = panel != null ? panel.Find(path) : null;
            Image image = t != null ? t.GetComponent<Image>() : null;
            return image != null && image.sprite != null ? image : null;
        }

        /// <summary>
        /// Stretches a new image over parent, grown by margin on every side. It copies source's
        /// look, or stays fully clear when source is null.
        /// </summary>
        internal static Image Fill(Transform parent, string name, Image source, float margin)
        {
            RectTransform rt = Rect(name, parent);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(-margin, -margin);
            rt.offsetMax = new Vector2(margin, margin);

            Image image = rt.gameObject.AddComponent<Image>();
            CopyLook(image, source, Color.clear);
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Copies template's look for a separator. It keeps the template's height when that is over
        /// 1 unit and uses 18 otherwise. Without a template it draws a plain 2-unit line in the
        /// Rule colour.
        /// </summary>
        internal static Image Divider(Transform parent, Image template, float x, float y, float width)
        {
            if (template == null)
            {
                return Line(parent, x, y, width, 2f, Rule);
            }

            RectTransform rt = Rect("Divider", parent);
            Place(rt, x, y, width, template.rectTransform.rect.height > 1f ? template.rectTransform.rect.height : 18f);
            Image image = rt.gameObject.AddComponent<Image>();
            CopyLook(image, template, Rule);
            image.raycastTarget = false;
            return image;
        }

        private static bool LooksLikeBoard(string name)
        {
            name = name.ToLowerInvariant();
            return name.Contains("wood") || name.Contains("panel") || name.Contains("bkg") || name.Contains("background");
        }

        /// <summary>
        /// Lists every image under panel, inactive ones included. Each entry starts with a newline
        /// and two spaces and gives the image's path, its sprite name or "-", its size rounded to
        /// whole units, its type and its RGBA hex colour. Returns "(none)" for a null panel and an
        /// empty string when there are no images.
        /// </summary>
        internal static string DescribeImages(RectTransform panel)
        {
            StringBuilder sb = new StringBuilder();
            if (panel == null)
            {
                return "(none)";
            }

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

        /// <summary>
        /// Builds a slash-separated path from t up to and including root. If root is not an
        /// ancestor, it climbs to the top of the hierarchy instead.
        /// </summary>
        private static string Path(Transform t, Transform root)
        {
            string s = t.name;
            while (t != root && t.parent != null)
            {
                t = t.parent;
                s = t.name + "/" + s;
            }

            return s;
        }

        /// <summary>
        /// The pixels-per-unit multiplier is copied with the sprite so sliced borders keep the
        /// source's thickness. With no source, only the fallback colour is set and the sprite is
        /// left as it was.
        /// </summary>
        internal static void CopyLook(Image target, Image source, Color fallback)
        {
            if (source == null)
            {
                target.color = fallback;
                return;
            }

            target.sprite = source.sprite;
            target.type = source.type;
            target.material = source.material;
            target.color = source.color;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        }

        /// <summary>
        /// With no sprite the Image draws a solid rectangle in the given colour, positioned the
        /// same way as Place.
        /// </summary>
        internal static Image Line(Transform parent, float x, float y, float width, float height, Color color)
        {
            RectTransform rt = Rect("Line", parent);
            Place(rt, x, y, width, height);
            Image image = rt.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }
    }
}
