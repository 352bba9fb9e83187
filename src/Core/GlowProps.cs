/*
 * Keeps per-item colour choices (a glow and a shine) as strings in an item's custom data and
 * repaints the weapon models a player shows. GlowValue parses and writes those strings and re-hues
 * colours through HSV. Glow reads and writes the custom-data entries and, after every write, calls
 * GlowRenderer.Apply for the player. GlowRenderer takes colours from a ColorSync record when one
 * exists, or else from the player's own items, and hands them to a GlowKeeper on each visible
 * instance. GlowKeeper captures the original effect colours once, on its third LateUpdate, and
 * every later recolour starts from those originals, so repeated changes never stack.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BraneNo.Core
{
    /// <summary>
    /// A colour choice for an item: unset, white, or a hue in degrees from 0 to 359, toned or not
    /// with its own saturation and brightness (0 to 100). A toned colour is drawn at its own
    /// saturation, with the source's brightness scaled by its own.
    /// </summary>
    internal struct GlowValue
    {
        /// <summary>
        /// False means unset; the other fields are then ignored by every method here.
        /// </summary>
        public bool IsSet;
        public bool White;
        public int Hue;
        public bool Toned;
        public int Sat;
        public int Val;

        /// <summary>
        /// Null or empty text, and text whose first colon-separated part is not an integer, all
        /// give an unset value.
        /// </summary>
        internal static GlowValue Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return default(GlowValue);
            if (raw == "white") return new GlowValue { IsSet = true, White = true };
            int hue;
            // A toned colour is stored as hue:saturation:brightness, e.g. "120:80:90".
            string[] parts = raw.Split(':');
            if (!int.TryParse(parts[0], out hue)) return default(GlowValue);
            // The hue is wrapped into 0..359: -30 becomes ((-30 % 360) + 360) % 360 = 330, and 400
            // becomes 40.
            var value = new GlowValue { IsSet = true, Hue = ((hue % 360) + 360) % 360 };
            // Toned only with exactly three parts that all parse, so "120:80" is a plain hue 120.
            // Saturation and brightness are not range-checked here.
            if (parts.Length == 3 && int.TryParse(parts[1], out value.Sat) && int.TryParse(parts[2], out value.Val)) value.Toned = true;
            return value;
        }

        public override string ToString()
        {
            // Writes the form Parse reads back, e.g. "120:80:90", "white" or "240"; an unset value
            // gives "", which parses back to unset.
            return IsSet ? (White ? "white" : Toned ? Hue + ":" + Sat + ":" + Val : Hue.ToString()) : "";
        }

        // Re-hue a colour, leaving unsaturated colours (white metal, grey, black) alone.
        internal Color Apply(Color c)
        {
            if (!IsSet) return c;
            float s, v;
            Color.RGBToHSV(c, out _, out s, out v);
            // Grey, white metal and black are skipped by thresholds: a colour with saturation 0.05
            // keeps its own value, while one with 0.3 is re-hued.
            if (s < 0.12f || v <= 0f) return c;
            // hdr keeps values above 1, so an emissive colour keeps its intensity through the
            // re-hue, relative to its source when toned.
            var rgb = Color.HSVToRGB(White ? 0f : Hue / 360f, White ? 0f : Toned ? Sat / 100f : s, Toned ? v * Val / 100f : v, hdr: true);
            rgb.a = c.a;
            return rgb;
        }

        // The shine is always vivid: unset or white leaves the colour as it is, a hue becomes its saturated self.
        internal Color ApplyShine(Color c)
        {
            if (!IsSet || White) return c;
            float s, v;
            Color.RGBToHSV(c, out _, out s, out v);
            // Saturation is floored at 0.8 and brightness at 0.9, so a source with s 0.3 and v 0.5
            // becomes (hue, 0.8, 0.9). Unlike Apply there is no grey skip, and a toned value's Sat
            // and Val are not used.
            var rgb = Color.HSVToRGB(Hue / 360f, Mathf.Max(s, 0.8f), Mathf.Max(v, 0.9f), hdr: true);
            rgb.a = c.a;
            return rgb;
        }
    }

    internal static class Glow
    {
        /// <summary>
        /// Custom-data key for the glow; ShineKey holds the shine. ShineObject is matched as a
        /// case-insensitive substring of transform names.
        /// </summary>
        internal const string ItemKey = "BraneNo.Glow";
        internal const string ShineKey = "BraneNo.Shine";
        internal const string ShineObject = "UpgraderGlow";

        /// <summary>
        /// Gives unset for a null item or a missing key; a malformed entry also parses to unset.
        /// </summary>
        internal static GlowValue Get(ItemDrop.ItemData item)
        {
            string raw;
            return item != null && item.m_customData.TryGetValue(ItemKey, out raw)
                ? GlowValue.Parse(raw) : default(GlowValue);
        }

        internal static GlowValue GetShine(ItemDrop.ItemData item)
        {
            string raw;
            return item != null && item.m_customData.TryGetValue(ShineKey, out raw)
                ? GlowValue.Parse(raw) : default(GlowValue);
        }

        /// <summary>
        /// Removes the entry when the value is unset, so cleared items carry no key. Then the
        /// player's whole equipment is repainted, not only this item. The item must not be null.
        /// </summary>
        internal static void Set(Player player, ItemDrop.ItemData item, GlowValue glow)
        {
            if (!glow.IsSet) item.m_customData.Remove(ItemKey);
            else item.m_customData[ItemKey] = glow.ToString();
            GlowRenderer.Apply(player);
        }

        internal static void SetShine(Player player, ItemDrop.ItemData item, GlowValue shine)
        {
            if (!shine.IsSet) item.m_customData.Remove(ShineKey);
            else item.m_customData[ShineKey] = shine.ToString();
            GlowRenderer.Apply(player);
        }

        /// <summary>
        /// True when the drop prefab has a ParticleSystem or a Light anywhere below it, inactive
        /// children included.
        /// </summary>
        internal static bool CanGlow(ItemDrop.ItemData item)
        {
            var prefab = item != null ? item.m_dropPrefab : null;
            return prefab != null && (prefab.GetComponentInChildren<ParticleSystem>(true) != null
                || prefab.GetComponentInChildren<Light>(true) != null);
        }

        // True when the item's model has an UpgraderGlow part.
        internal static bool CanShine(ItemDrop.ItemData item)
        {
            var prefab = item != null ? item.m_dropPrefab : null;
            if (prefab == null) return false;
            foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
                if (t.name.IndexOf(ShineObject, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }

    internal static class GlowRenderer
    {
        /// <summary>
        /// Field accessors for VisEquipment's instance fields, resolved by name once and used to
        /// reach the four shown weapon objects.
        /// </summary>
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> s_right =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> s_left =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> s_rightBack =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightBackItemInstance");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> s_leftBack =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftBackItemInstance");

        /// <summary>
        /// Does nothing for a null player or one without VisEquipment.
        /// </summary>
        internal static void Apply(Player player)
        {
            var vis = player != null ? player.GetComponent<VisEquipment>() : null;
            if (vis != null) ApplyTo(player, vis);
        }

        // Colours the visible instances from the synchronised record whenever there is one.
        internal static void ApplyTo(Player player, VisEquipment vis)
        {
            ColorSync.Record record;
            if (ColorSync.TryGet(player, out record))
            {
                Put(s_right(vis), record.Weapon(ColorSync.Right));
                Put(s_left(vis), record.Weapon(ColorSync.Left));
                Put(s_rightBack(vis), record.Weapon(ColorSync.RightBack));
                Put(s_leftBack(vis), record.Weapon(ColorSync.LeftBack));
                return;
            }

            // No record yet: use the player's own items.
            var hidden = Patches.Equipment.ItemIn(player, GearSlot.Holster);
            Put(s_right(vis), Access.RightItem(player));
            Put(s_left(vis), Access.LeftItem(player));
            Put(s_rightBack(vis), Access.HiddenRightItem(player) ?? hidden);
            Put(s_leftBack(vis), Access.HiddenLeftItem(player) ?? hidden);
        }

        static void Put(GameObject instance, ItemDrop.ItemData item)
        {
            // Only weapons, as judged by Transmog.IsWeapon, are coloured; the label is the item's
            // localized name.
            if (instance == null || item == null || !Transmog.IsWeapon(item)) return;
            Put(instance, Glow.Get(item), Glow.GetShine(item), Localization.instance.Localize(item.m_shared.m_name));
        }

        static void Put(GameObject instance, ColorSync.WeaponColors colors)
        {
            if (instance != null) Put(instance, colors.Glow, colors.Shine, instance.name);
        }

        /// <summary>
        /// No keeper is added when both values are unset. An existing keeper is still updated, and
        /// since unset values leave colours as they are, recolouring from its captured originals
        /// restores the model's own look.
        /// </summary>
        static void Put(GameObject instance, GlowValue glow, GlowValue shine, string label)
        {
            var keeper = instance.GetComponent<GlowKeeper>();
            if (keeper == null)
            {
                if (!glow.IsSet && !shine.IsSet) return;
                keeper = instance.AddComponent<GlowKeeper>();
            }
            keeper.Label = label;
            keeper.Set(glow, shine);
        }
    }

    // Each visible weapon carries a GlowKeeper that remembers its effects' original colours and rewrites them.
    internal sealed class GlowKeeper : MonoBehaviour
    {
        /// <summary>
        /// The original colours of one particle system as captured, plus whether it sits under the
        /// shine branch.
        /// </summary>
        sealed class Particles
        {
            public ParticleSystem System;
            public bool Shine;                     // Under the UpgraderGlow branch?
            public ParticleSystem.MinMaxGradient Start, Life, Custom1, Custom2;
            public bool HasCustom1, HasCustom2;
            public bool HasTrails;
            public ParticleSystem.MinMaxGradient TrailLife, TrailOver;
        }

        /// <summary>
        /// Each list holds captured originals beside its target, so Recolor always tints from the
        /// source and never from an earlier tint.
        /// </summary>
        readonly List<Particles> m_particles = new List<Particles>();
        readonly List<(Light light, Color source, bool shine)> m_lights = new List<(Light, Color, bool)>();
        readonly List<(MeleeWeaponTrail trail, Color[] source)> m_trails = new List<(MeleeWeaponTrail, Color[])>();
        readonly List<(Renderer renderer, bool shine)> m_renderers = new List<(Renderer, bool)>();
        readonly List<(Renderer renderer, Gradient source, bool shine)> m_lines = new List<(Renderer, Gradient, bool)>();
        /// <summary>
        /// Lights reached only through a particle system's Lights module; working is a clone made
        /// the first time a value is set.
        /// </summary>
        readonly List<(ParticleSystem pSystem, Light source, Light working, bool shine)> m_lightSources
            = new List<(ParticleSystem, Light, Light, bool)>();

        /// <summary>
        /// Colour property names per shader, shared by all keepers and filled lazily by
        /// ColorProperties.
        /// </summary>
        static readonly Dictionary<Shader, string[]> s_colorProperties = new Dictionary<Shader, string[]>();

        // Shader names that mark a material as an effect.
        static readonly string[] s_effectShaders =
            { "Particle", "Additive", "Unlit", "Glow", "Alpha Blended", "Gradient Mapped", "Multiply" };

        /// <summary>
        /// Particle, trail and line renderers always count; other renderers count only by shader
        /// name. A missing shader gives an empty name and so false.
        /// </summary>
        static bool IsEffect(Renderer renderer, Material material)
        {
            if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer) return true;
            string name = material.shader != null ? material.shader.name : "";
            foreach (var key in s_effectShaders)
                if (name.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// A null shader gives no names. Otherwise the shader's properties are scanned once for
        /// colour types and the result is cached.
        /// </summary>
        static string[] ColorProperties(Shader shader)
        {
            if (shader == null) return new string[0];
            string[] names;
            if (s_colorProperties.TryGetValue(shader, out names)) return names;

            var found = new List<string>();
            for (int i = 0; i < shader.GetPropertyCount(); i++)
                if (shader.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Color)
                    found.Add(shader.GetPropertyName(i));
            names = found.ToArray();
            s_colorProperties[shader] = names;
            return names;
        }

        /// <summary>
        /// Reflection on MeleeWeaponTrail's "_colors" field. When it is not found, Capture records
        /// no swing trails, so Recolor never touches this field.
        /// </summary>
        static readonly FieldInfo s_trailColors = AccessTools.Field(typeof(MeleeWeaponTrail), "_colors");
        /// <summary>
        /// One block shared by all keepers; GetPropertyBlock refills it from the renderer before
        /// each use, so one slot's values do not carry into another.
        /// </summary>
        static readonly MaterialPropertyBlock s_block = new MaterialPropertyBlock();
        /// <summary>
        /// Labels already logged, so Report writes each weapon's effects only once while this
        /// static set lives.
        /// </summary>
        static readonly HashSet<string> s_reported = new HashSet<string>();
        int m_frames;
        /// <summary>
        /// m_forShine picks which value Tint applies; callers set it before tinting and reset it to
        /// false afterwards.
        /// </summary>
        bool m_captured, m_forShine;
        GlowValue m_glow, m_shine;
        internal string Label;

        /// <summary>
        /// Before capture it only stores the values and re-enables LateUpdate, so they are applied
        /// at capture. After capture it recolours at once.
        /// </summary>
        internal void Set(GlowValue glow, GlowValue shine)
        {
            m_glow = glow;
            m_shine = shine;
            if (m_captured) Recolor();
            else enabled = true;
        }

        // The colour one particle, effect, light or trail receives right now.
        Color Tint(Color c) { return m_forShine ? m_shine.ApplyShine(c) : m_glow.Apply(c); }

        // Parts under the UpgraderGlow branch answer to the Shine; everything else rides the Glow.
        bool InShine(Transform t)
        {
            while (t != null && t != transform)
            {
                if (t.name.IndexOf(Glow.ShineObject, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// m_frames reaches 1 and 2 with no work; on the third call the colours are captured and
        /// painted, and the component disables itself. Set re-enables it only before capture.
        /// </summary>
        void LateUpdate()
        {
            if (!m_captured)
            {
                // Capture on the third frame, then stop updating.
                if (++m_frames < 3) return;
                Capture();
                m_captured = true;
                Recolor();
            }
            enabled = false;
        }

        /// <summary>
        /// Every lookup includes inactive children. Runs once per keeper, so parts added to the
        /// model later are not recoloured.
        /// </summary>
        void Capture()
        {
            // Particles, with their start, lifetime and custom data colours.
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                var custom = ps.customData;
                var entry = new Particles { System = ps, Shine = InShine(ps.transform),
                    Start = ps.main.startColor, Life = ps.colorOverLifetime.color };
                // Custom data streams are kept only when their mode is Color; other modes are left
                // alone.
                if (custom.enabled)
                {
                    if (custom.GetMode(ParticleSystemCustomData.Custom1) == ParticleSystemCustomDataMode.Color)
                    { entry.HasCustom1 = true; entry.Custom1 = custom.GetColor(ParticleSystemCustomData.Custom1); }
                    if (custom.GetMode(ParticleSystemCustomData.Custom2) == ParticleSystemCustomDataMode.Color)
                    { entry.HasCustom2 = true; entry.Custom2 = custom.GetColor(ParticleSystemCustomData.Custom2); }
                }
                m_particles.Add(entry);
            }

            // Lights on the weapon.
            foreach (var l in GetComponentsInChildren<Light>(true))
                m_lights.Add((l, l.color, InShine(l.transform)));

            // The weapon's swing trails.
            if (s_trailColors != null)
                foreach (var trail in GetComponentsInChildren<MeleeWeaponTrail>(true))
                {
                    var colors = s_trailColors.GetValue(trail) as Color[];
                    // The array is cloned so the kept source cannot change when the trail's field
                    // is replaced during Recolor.
                    if (colors != null) m_trails.Add((trail, (Color[])colors.Clone()));
                }

            // Particle, mesh, skinned mesh, trail and line renderers; trails and lines also keep their gradients.
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                // Renderers of other types are not recoloured at all.
                if (r is ParticleSystemRenderer || r is MeshRenderer || r is SkinnedMeshRenderer
                    || r is TrailRenderer || r is LineRenderer)
                    m_renderers.Add((r, InShine(r.transform)));
                // Trail and line renderers land in both lists: their materials are tinted through
                // property blocks, and their gradients are rebuilt separately.
                if (r is TrailRenderer trailRenderer)
                    m_lines.Add((r, trailRenderer.colorGradient, InShine(r.transform)));
                else if (r is LineRenderer lineRenderer)
                    m_lines.Add((r, lineRenderer.colorGradient, InShine(r.transform)));
            }

            // A particle system's trails module is a second gradient path, separate from its main colour.
            foreach (var entry in m_particles)
            {
                var trails = entry.System.trails;
                // Only systems whose trails module is enabled keep trail gradients; HasTrails
                // tells Recolor which ones.
                if (!trails.enabled) continue;
                entry.HasTrails = true;
                entry.TrailLife = trails.colorOverLifetime;
                entry.TrailOver = trails.colorOverTrail;
            }

            // Lights attached through the particle systems' Lights module.
            CaptureLightSources();

            // Logs the effects found, once per weapon.
            Report();
        }

        /// <summary>
        /// Builds a slash path below root, e.g. "Blade/Fx/Sparks". Called with the root itself, the
        /// loop stops at once and gives just the root's name.
        /// </summary>
        static string PathOf(Transform t, Transform root)
        {
            string path = t.name;
            for (var p = t.parent; p != null && p != root && p != root.parent; p = p.parent) path = p.name + "/" + path;
            return path;
        }

        static string Hex(Color c)
        {
            return "#" + ColorUtility.ToHtmlStringRGBA(c);
        }

        /// <summary>
        /// A short text of a gradient for the log; gradient modes show only their first and last
        /// colour keys.
        /// </summary>
        static string Describe(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return Hex(g.color);
                case ParticleSystemGradientMode.TwoColors: return Hex(g.colorMin) + ".." + Hex(g.colorMax);
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    return g.gradient == null || g.gradient.colorKeys.Length == 0
                        ? "gradient" : "gradient " + Hex(g.gradient.colorKeys[0].color)
                        + ".." + Hex(g.gradient.colorKeys[g.gradient.colorKeys.Length - 1].color);
                case ParticleSystemGradientMode.TwoGradients: return "two gradients";
                default: return g.mode.ToString();
            }
        }

        void Report()
        {
            // The label, or the object name without "(Clone)", decides whether this weapon has
            // been logged before.
            string who = !string.IsNullOrEmpty(Label) ? Label : gameObject.name.Replace("(Clone)", "");
            if (!s_reported.Add(who)) return;
            var sb = new System.Text.StringBuilder();
            sb.Append("Gearhold effects of ").Append(who).Append(':');
            foreach (var entry in m_particles)
            {
                var ren = entry.System.GetComponent<ParticleSystemRenderer>();
                var mat = ren != null ? ren.sharedMaterial : null;
                var lights = entry.System.lights;
                sb.Append("\n  particles ").Append(PathOf(entry.System.transform, transform)).Append(entry.Shine ? " [shine]" : "")
                    .Append(" start=").Append(Describe(entry.Start))
                    .Append(" shader=").Append(mat != null && mat.shader != null ? mat.shader.name : "-")
                    .Append(lights.enabled
                        ? " particle-lights(" + (lights.light != null ? Hex(lights.light.color) : "none")
                          + (lights.useParticleColor ? ", x particle colour" : "") + ")" : "");
            }
            foreach (var light in m_lights)
                sb.Append("\n  light ").Append(PathOf(light.light.transform, transform)).Append(light.shine ? " [shine]" : "")
                    .Append(' ').Append(light.light.type).Append(' ').Append(Hex(light.source))
                    .Append(" intensity ").Append(light.light.intensity.ToString("0.##"))
                    .Append(" range ").Append(light.light.range.ToString("0.#"));
            foreach (var line in m_lines)
                sb.Append("\n  ").Append(line.renderer.GetType().Name).Append(' ')
                    .Append(PathOf(line.renderer.transform, transform));
            // Mesh and skinned mesh renderers are listed only for their effect materials; the
            // other renderer kinds were listed above.
            foreach (var r in m_renderers)
                if (!(r.renderer is ParticleSystemRenderer) && !(r.renderer is TrailRenderer) && !(r.renderer is LineRenderer))
                    foreach (var mat in r.renderer.sharedMaterials)
                        if (mat != null && IsEffect(r.renderer, mat))
                            sb.Append("\n  effect mesh ").Append(PathOf(r.renderer.transform, transform))
                                .Append(" shader=").Append(mat.shader != null ? mat.shader.name : "-");
            sb.Append("\n  swing trails: ").Append(m_trails.Count);
            Plugin.Log.LogInfo(sb.ToString());
        }

        // A particle system's own light from its Lights module, when that light lives outside the weapon.
        void CaptureLightSources()
        {
            foreach (var entry in m_particles)
            {
                var mod = entry.System.lights;
                if (!mod.enabled || mod.light == null) continue;
                if (mod.light.transform.IsChildOf(transform)) continue; // Already in m_lights
                m_lightSources.Add((entry.System, mod.light, null, entry.Shine));
            }
        }

        /// <summary>
        /// The source light is never altered: on the first set value an inactive clone is parented
        /// to this weapon, tinted, and the module is pointed at it. When the value is unset again,
        /// the module is pointed back at the source.
        /// </summary>
        void RecolorLightSources()
        {
            for (int i = 0; i < m_lightSources.Count; i++)
            {
                var ls = m_lightSources[i];
                if (ls.pSystem == null || ls.source == null) continue;
                m_forShine = ls.shine;
                // Glow or shine for this light, by where its particle system sits.
                var asShine = ls.shine ? m_shine : m_glow;

                // When glow is unset but the light has a working copy from an earlier set, restore the source.
                bool recolor = asShine.IsSet;
                var lights = ls.pSystem.lights;

                if (recolor && ls.working == null)
                {
                    var go = Instantiate(ls.source.gameObject, transform);
                    go.SetActive(false);
                    ls.working = go.GetComponent<Light>();
                    // The tuple is a value, so the new working light must be written back into the
                    // list to be reused next time.
                    m_lightSources[i] = (ls.pSystem, ls.source, ls.working, ls.shine);
                }

                if (ls.working != null)
                {
                    // Still runs when the value is unset; Tint then gives the source colour
                    // unchanged.
                    ls.working.color = Tint(ls.source.color);
                    lights.light = recolor ? ls.working : ls.source;
                }
            }
            m_forShine = false;
        }

        void Recolor()
        {
            // Light sources come first; each loop below sets m_forShine per entry before tinting.
            RecolorLightSources();
            foreach (var entry in m_particles)
            {
                if (entry.System == null) continue;
                m_forShine = entry.Shine;
                var main = entry.System.main;
                // The start colour is always rewritten; an unset value writes back the captured
                // colour.
                main.startColor = Recolor(entry.Start);

                var life = entry.System.colorOverLifetime;
                // Lifetime colour is written only while that module is enabled.
                if (life.enabled) life.color = Recolor(entry.Life);

                var custom = entry.System.customData;
                if (entry.HasCustom1) custom.SetColor(ParticleSystemCustomData.Custom1, Recolor(entry.Custom1));
                if (entry.HasCustom2) custom.SetColor(ParticleSystemCustomData.Custom2, Recolor(entry.Custom2));
                if (entry.HasTrails)
                {
                    var trails = entry.System.trails;
                    trails.colorOverLifetime = Recolor(entry.TrailLife);
                    trails.colorOverTrail = Recolor(entry.TrailOver);
                }
            }

            foreach (var line in m_lines)
            {
                if (line.renderer == null) continue;
                m_forShine = line.shine;
                if (line.renderer is TrailRenderer tr) tr.colorGradient = Recolor(line.source);
                else if (line.renderer is LineRenderer lr) lr.colorGradient = Recolor(line.source);
            }

            foreach (var light in m_lights)
            {
                m_forShine = light.shine;
                if (light.light != null) light.light.color = Tint(light.source);
            }
            // Reset here, so swing trails below always follow the glow, never the shine.
            m_forShine = false;

            foreach (var entry in m_trails)
            {
                if (entry.trail == null) continue;
                var colors = new Color[entry.source.Length];
                for (int i = 0; i < entry.source.Length; i++) colors[i] = Tint(entry.source[i]);
                // A new tinted array replaces the trail's field; the kept source is left as
                // captured.
                s_trailColors.SetValue(entry.trail, colors);
            }

            // Colours go through a property block per material slot, keeping the rest of the block.
            foreach (var r in m_renderers)
            {
                if (r.renderer == null) continue;
                m_forShine = r.shine;
                var materials = r.renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    if (material == null) continue;

                    // Effect materials have every colour property tinted; others only their emission.
                    bool asEffect = IsEffect(r.renderer, material);
                    // Reads the slot's current block, so values other than the colours set here
                    // are kept.
                    r.renderer.GetPropertyBlock(s_block, i);
                    foreach (var name in ColorProperties(material.shader))
                    {
                        // Non-effect materials get only _EmissionColor.
                        if (!asEffect && name != "_EmissionColor") continue;
                        // The source colour comes from the shared material, not the block, so each
                        // recolour starts from the material's own value.
                        s_block.SetColor(name, Tint(material.GetColor(name)));
                    }
                    r.renderer.SetPropertyBlock(s_block, i);
                }
            }
            m_forShine = false;
        }

        /// <summary>
        /// Rebuilds a MinMaxGradient of the same mode with tinted colours; unhandled modes come
        /// back unchanged.
        /// </summary>
        ParticleSystem.MinMaxGradient Recolor(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Tint(g.color));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Tint(g.colorMin), Tint(g.colorMax));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Recolor(g.gradient));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Recolor(g.gradientMin), Recolor(g.gradientMax));
                case ParticleSystemGradientMode.RandomColor:
                    // The constructor returns gradient mode, so RandomColor is set again
                    // afterwards.
                    var random = new ParticleSystem.MinMaxGradient(Recolor(g.gradient)); random.mode = ParticleSystemGradientMode.RandomColor; return random;
                default: return g;
            }
        }

        /// <summary>
        /// A null gradient gives null. A new Gradient is built from the tinted colour keys and the
        /// original alpha keys, so the captured source is never changed.
        /// </summary>
        Gradient Recolor(Gradient gradient)
        {
            if (gradient == null) return null;
            var keys = gradient.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Tint(keys[i].color);
            var result = new Gradient { mode = gradient.mode };
            result.SetKeys(keys, gradient.alphaKeys);
            return result;
        }
    }
}
