/*
 * Recolours the visual instances of equipped weapons to match each item's glow setting.
 * GlowRenderer reads VisEquipment's private instance fields through Harmony field refs and pairs
 * each of the four slots with its item. It hands that item's glow to a GlowKeeper on the instance,
 * adding a keeper only when a glow is set. GlowKeeper captures the instance's original particle,
 * light, trail and renderer colours once, a few frames after it appears. Every later Set recolours
 * from those stored originals, so repeated changes never build on one another.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BraneNo.Core
{
    /// <summary>
    /// Applies each equipped weapon's glow setting to the instance
    /// VisEquipment created for it, in hand or on the back.
    /// </summary>
    internal static class GlowRenderer
    {
        /// <summary>
        /// Field refs read private fields by name; each call returns the slot's current instance,
        /// which is null when the slot shows nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> s_right = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> s_left = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> s_rightBack = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightBackItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> s_leftBack = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftBackItemInstance");

        internal static void Apply(Player player)
        {
            var vis = player != null ? player.GetComponent<VisEquipment>() : null;
            if (vis != null) ApplyTo(player, vis);
        }

        internal static void ApplyTo(Player player, VisEquipment vis)
        {
            // Hand slots pair with the equipped items, and back slots with the hidden ones.
            Put(s_right(vis), Access.RightItem(player));
            Put(s_left(vis), Access.LeftItem(player));
            Put(s_rightBack(vis), Access.HiddenRightItem(player));
            Put(s_leftBack(vis), Access.HiddenLeftItem(player));
        }

        private static void Put(GameObject instance, ItemDrop.ItemData item)
        {
            // Empty slots, missing items and non-weapons are skipped.
            if (instance == null || item == null || !Transmog.IsWeapon(item)) return;
            var glow = Core.Glow.Get(item);
            var keeper = instance.GetComponent<GlowKeeper>();
            // Without a keeper, an unset glow needs nothing added; an existing keeper is still
            // updated, so a cleared glow reaches it.
            if (keeper == null)
            {
                if (!glow.IsSet) return;
                keeper = instance.AddComponent<GlowKeeper>();
            }
            keeper.Set(glow);
        }
    }

    /// <summary>
    /// Waits a few frames after being added before capturing the original
    /// colours of the instance's particles, lights, trails and renderers, then
    /// recolours from those originals whenever the glow changes.
    /// </summary>
    internal sealed class GlowKeeper : MonoBehaviour
    {
        /// <summary>
        /// Uniform names tried on each material; only those the material actually has are written.
        /// </summary>
        private static readonly string[] s_materialColors = { "_Color", "_TintColor", "_EmissionColor" };
        /// <summary>
        /// Reflection handle on the trail's private colour array; when the field isn't found it is
        /// null and trails are left alone.
        /// </summary>
        private static readonly FieldInfo s_trailColors = AccessTools.Field(typeof(MeleeWeaponTrail), "_colors");
        /// <summary>
        /// One block is shared by every renderer and is loaded from the target renderer before each
        /// use.
        /// </summary>
        private static readonly MaterialPropertyBlock s_block = new MaterialPropertyBlock();

        private sealed class Particles
        {
            public ParticleSystem System;
            public ParticleSystem.MinMaxGradient Start, Life, Custom1, Custom2;
            public bool HasCustom1, HasCustom2;
        }

        private readonly List<Particles> m_particles = new List<Particles>();
        private readonly List<(Light Light, Color Color)> m_lights = new List<(Light, Color)>();
        private readonly List<(MeleeWeaponTrail Trail, Color[] Colors)> m_trails = new List<(MeleeWeaponTrail, Color[])>();
        private readonly List<Renderer> m_renderers = new List<Renderer>();
        private GlowValue m_glow;
        private bool m_captured;
        private int m_frames;

        /// <summary>
        /// Before capture, this only stores the value and enables the component so LateUpdate runs;
        /// after capture, it recolours at once.
        /// </summary>
        internal void Set(GlowValue glow)
        {
            m_glow = glow;
            if (m_captured) Recolor(); else enabled = true;
        }

        private void LateUpdate()
        {
            // The first two LateUpdates only count, and the third captures and recolours with the
            // latest glow given to Set. From then on the component stays disabled, because Set
            // recolours directly.
            if (!m_captured && ++m_frames >= 3)
            {
                Capture();
                m_captured = true;
                Recolor();
            }
            if (m_captured) enabled = false;
        }

        private void Capture()
        {
            // Inactive children are included, so parts switched on later are recoloured too.
            foreach (var system in GetComponentsInChildren<ParticleSystem>(true))
            {
                var data = system.customData;
                var p = new Particles
                {
                    System = system,
                    Start = system.main.startColor,
                    Life = system.colorOverLifetime.color,
                };
                // Custom data streams are recorded only when enabled and in colour mode; other
                // modes hold no colour to tint.
                if (data.enabled && data.GetMode(ParticleSystemCustomData.Custom1)
                    == ParticleSystemCustomDataMode.Color) { p.HasCustom1 = true; p.Custom1 = data.GetColor(ParticleSystemCustomData.Custom1); }
                if (data.enabled && data.GetMode(ParticleSystemCustomData.Custom2)
                    == ParticleSystemCustomDataMode.Color) { p.HasCustom2 = true; p.Custom2 = data.GetColor(ParticleSystemCustomData.Custom2); }
                m_particles.Add(p);
            }
            foreach (var light in GetComponentsInChildren<Light>(true))
                m_lights.Add((light, light.color));
            if (s_trailColors != null)
                foreach (var trail in GetComponentsInChildren<MeleeWeaponTrail>(true))
                    if (s_trailColors.GetValue(trail) is Color[] colors)
                        m_trails.Add((trail, (Color[])colors.Clone()));
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                if (r is ParticleSystemRenderer || r is MeshRenderer || r is SkinnedMeshRenderer)
                    m_renderers.Add(r);
        }

        private void Recolor()
        {
            // Everything here derives from the captured originals, never from current colours, so
            // calling again with a new glow replaces the old tint instead of stacking on it.
            // Destroyed components compare equal to null and are skipped.
            foreach (var p in m_particles)
            {
                if (p.System == null) continue;
                var main = p.System.main;
                main.startColor = Recolor(p.Start);
                var life = p.System.colorOverLifetime;
                // The lifetime colour is replaced only while that module is on; the start colour
                // always is.
                if (life.enabled) life.color = Recolor(p.Life);
                var data = p.System.customData;
                if (p.HasCustom1) data.SetColor(ParticleSystemCustomData.Custom1, Recolor(p.Custom1));
                if (p.HasCustom2) data.SetColor(ParticleSystemCustomData.Custom2, Recolor(p.Custom2));
            }
            foreach (var (light, white) in m_lights) if (light != null) light.color = m_glow.Apply(white);
            foreach (var (trail, colors) in m_trails)
            {
                if (trail == null) continue;
                // A fresh array each time keeps the captured one intact.
                var set = new Color[colors.Length];
                for (int i = 0; i < colors.Length; i++) set[i] = m_glow.Apply(colors[i]);
                s_trailColors.SetValue(trail, set);
            }
            // Shared materials stay untouched; colours go through a property
            // block. Particle renderers get every colour uniform, the others
            // only emission.
            foreach (var renderer in m_renderers)
            {
                if (renderer == null) continue;
                bool particles = renderer is ParticleSystemRenderer;
                var materials = renderer.sharedMaterials;
                for (int s = 0; s < materials.Length; s++)
                {
                    var m = materials[s];
                    if (m == null) continue;
                    // Loading the existing block first keeps the other per-material properties
                    // already set on this renderer, while the base colour is read from the shared
                    // material each time.
                    renderer.GetPropertyBlock(s_block, s);
                    foreach (var uniform in s_materialColors)
                        if ((particles || uniform == "_EmissionColor") && m.HasProperty(uniform))
                            s_block.SetColor(uniform, m_glow.Apply(m.GetColor(uniform)));
                    renderer.SetPropertyBlock(s_block, s);
                }
            }
        }

        private ParticleSystem.MinMaxGradient Recolor(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                // Each mode is rebuilt from its own colours; any other mode is returned as it was.
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(m_glow.Apply(g.color));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(m_glow.Apply(g.colorMin), m_glow.Apply(g.colorMax));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Recolor(g.gradient));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Recolor(g.gradientMin), Recolor(g.gradientMax));
                case ParticleSystemGradientMode.RandomColor:
                    // The single-gradient constructor yields Gradient mode, so RandomColor is set
                    // again afterwards.
                    return new ParticleSystem.MinMaxGradient(Recolor(g.gradient)) { mode = ParticleSystemGradientMode.RandomColor };
                default: return g;
            }
        }

        private Gradient Recolor(Gradient gradient)
        {
            if (gradient == null) return null;
            // colorKeys hands back a copy and the result is a new Gradient, so the captured
            // gradient stays unchanged; alpha keys and blend mode carry over.
            var keys = gradient.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = m_glow.Apply(keys[i].color);
            var result = new Gradient { mode = gradient.mode };
            result.SetKeys(keys, gradient.alphaKeys);
            return result;
        }
    }
}
