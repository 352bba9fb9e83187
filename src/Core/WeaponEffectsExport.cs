/*
 * Writes a report of every weapon prefab in ObjectDB when Ctrl+Shift+F9 is pressed. The report
 * lists the glow-related components under each prefab, its elemental damage, its status effects
 * and the effect prefabs of its attacks. For each weapon, Export walks the prefab's child
 * components, counts particle systems, lights, trails, line renderers and emissive materials, and
 * names each colour with a coarse hue bucket. It writes one semicolon-separated CSV row and one
 * readable text block. Both files go to the BepInEx config folder and are overwritten on every
 * export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace BraneNo.Core;

// Every weapon in the game: how it attacks, the damage it deals, what glows, and its own effect prefabs.
// Written on Ctrl+Shift+F9 to a csv and a text file in the config folder.
internal static class WeaponEffectsExport
{
    internal static void Tick()
    {
        // Either Control key and either Shift key must be held, and F9 must go down this frame, so
        // one press exports once.
        if (!(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) ||
            !(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) ||
            !Input.GetKeyDown(KeyCode.F9))
        {
            return;
        }
        // A failed export is logged instead of thrown, so a bad prefab cannot break the per-frame
        // Tick that calls this.
        try
        {
            int count = Export();
            // The centre message is skipped when there is no local player; the files are still
            // written.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Gearhold: " + count + " weapons written (config/BraneNo-weapons.csv and .txt)");
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError("Gearhold weapon effects export failed: " + exception);
        }
    }

    private static int Export()
    {
        // Without ObjectDB nothing is written, not even the headers, and the reported count is 0.
        if (ObjectDB.instance == null)
        {
            return 0;
        }
        StringBuilder csv = new StringBuilder();
        StringBuilder report = new StringBuilder();
        // The column order here must match the Append order of each row below.
        csv.AppendLine("prefab;name;type;skill;damage;particles;lights;trails;lines;glowing_materials;shimmer;colours;attack_effects;status_effects");
        int weapons = 0;
        // Sorting by prefab name keeps output stable between runs; null entries sort as "" and are
        // skipped just below.
        foreach (GameObject prefab in ObjectDB.instance.m_items.OrderBy(p => p != null ? p.name : ""))
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || !Transmog.IsWeapon(drop.m_itemData))
            {
                continue;
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            weapons++;

            List<string> parts = new List<string>();
            HashSet<string> colours = new HashSet<string>();

            int particles = 0;
            int lights = 0;
            int trails = 0;
            int lines = 0;
            int glowingMaterials = 0;
            bool shimmer = false;
            // Inactive children are included too, so parts that show only while equipped or
            // upgraded are still found.
            foreach (Transform node in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (node.name.IndexOf(Glow.ShineObject, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    shimmer = true;
                }
            }

            foreach (ParticleSystem system in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                particles++;
                // The start colour is sampled at the midpoint of its range, so a gradient or
                // random range is reduced to one colour.
                Color start = system.main.startColor.Evaluate(0.5f);
                string colour = ColorName(start);
                if (colour != "none")
                {
                    colours.Add(colour);
                }
                parts.Add("  particles  " + PathOf(system.transform, prefab.transform) + "  start " + Hex(start) + " (" + colour + ")  max " + system.main.maxParticles + (system.colorOverLifetime.enabled ? "  colourOverLifetime" : "") + (system.trails.enabled ? "  trails" : ""));
            }

            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
            {
                lights++;
                string colour = ColorName(light.color);
                if (colour != "none")
                {
                    colours.Add(colour);
                }
                parts.Add("  light      " + PathOf(light.transform, prefab.transform) + "  " + Hex(light.color) + " (" + colour + ")  range " + light.range.ToString("0.0") + "  intensity " + light.intensity.ToString("0.0"));
            }

            // The smear drawn behind a swing.
            foreach (MeleeWeaponTrail trail in prefab.GetComponentsInChildren<MeleeWeaponTrail>(true))
            {
                trails++;
                parts.Add("  swing trail " + PathOf(trail.transform, prefab.transform));
            }
            // Trail renderers add to the same trail count as swing trails, line renderers are
            // counted apart, and only mesh and skinned mesh renderers are checked for emissive
            // materials.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is TrailRenderer)
                {
                    trails++;
                    parts.Add("  trail renderer " + PathOf(renderer.transform, prefab.transform));
                }
                else if (renderer is LineRenderer)
                {
                    lines++;
                    parts.Add("  line renderer  " + PathOf(renderer.transform, prefab.transform));
                }
                else if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        // Shared materials are read, so the scan creates no material copies.
                        if (material == null || !material.HasProperty("_EmissionColor"))
                        {
                            continue;
                        }
                        Color emission = material.GetColor("_EmissionColor");
                        // Emission with no channel above 0.05 counts as not glowing and is left
                        // out of both the count and the colours.
                        if (emission.maxColorComponent <= 0.05f)
                        {
                            continue;
                        }
                        glowingMaterials++;
                        string colour = ColorName(emission);
                        if (colour != "none")
                        {
                            colours.Add(colour);
                        }
                        parts.Add("  glowing material " + PathOf(renderer.transform, prefab.transform) + "  " + material.name + "  emission " + Hex(emission) + " (" + colour + ")  shader " + (material.shader != null ? material.shader.name : "?"));
                    }
                }
            }

            List<string> damage = new List<string>();
            // Only elemental damage above zero is listed; physical damage is never reported.
            HitData.DamageTypes dmg = shared.m_damages;
            if (dmg.m_fire > 0f)
            {
                damage.Add("fire");
            }
            if (dmg.m_frost > 0f)
            {
                damage.Add("frost");
            }
            if (dmg.m_lightning > 0f)
            {
                damage.Add("lightning");
            }
            if (dmg.m_poison > 0f)
            {
                damage.Add("poison");
            }
            if (dmg.m_spirit > 0f)
            {
                damage.Add("spirit");
            }

            List<string> attackEffects = new List<string>();
            // The primary and secondary attacks are gathered into one list, each entry prefixed
            // "primary" or "secondary".
            CollectEffects(attackEffects, "primary", shared.m_attack);
            CollectEffects(attackEffects, "secondary", shared.m_secondaryAttack);

            List<string> statusEffects = new List<string>();
            if (shared.m_attackStatusEffect != null)
            {
                statusEffects.Add("attack:" + shared.m_attackStatusEffect.name);
            }
            if (shared.m_equipStatusEffect != null)
            {
                statusEffects.Add("equip:" + shared.m_equipStatusEffect.name);
            }

            string name = Localization.instance.Localize(shared.m_name);
            // Inside a field, lists are joined with commas and attack effects with " | "; colours
            // are sorted so the field does not depend on set order.
            csv.Append(prefab.name).Append(';').Append(name).Append(';').Append(shared.m_itemType).Append(';').Append(shared.m_skillType).Append(';')
                .Append(string.Join(",", damage)).Append(';').Append(particles).Append(';').Append(lights).Append(';').Append(trails).Append(';').Append(lines).Append(';').Append(glowingMaterials).Append(';').Append(shimmer ? "yes" : "").Append(';')
                .Append(string.Join(",", colours.OrderBy(c => c))).Append(';').Append(string.Join(" | ", attackEffects)).Append(';').Append(string.Join(",", statusEffects)).AppendLine();

            report.Append(prefab.name).Append("  (").Append(name).Append(", ").Append(shared.m_itemType).Append(", ").Append(shared.m_skillType).AppendLine(")");
            report.Append("  damage: ").AppendLine(damage.Count > 0 ? string.Join(", ", damage) : "-");
            // The upgrade shimmer is added to the end of this line only when a matching child node
            // was found.
            report.Append("  glow parts: ").Append(particles).Append(" particle systems, ").Append(lights).Append(" lights, ").Append(trails).Append(" trails, ").Append(lines).Append(" lines, ").Append(glowingMaterials).Append(" glowing materials").AppendLine(shimmer ? ", upgrade shimmer" : "");
            foreach (string line in parts)
            {
                report.AppendLine(line);
            }
            foreach (string effect in attackEffects)
            {
                report.AppendLine("  attack effect " + effect);
            }
            foreach (string effect in statusEffects)
            {
                report.AppendLine("  status effect " + effect);
            }
            report.AppendLine();
        }

        // Both files are written as UTF-8 with a byte order mark.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "BraneNo-weapons.csv"), csv.ToString(), new UTF8Encoding(true));
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "BraneNo-weapons.txt"), report.ToString(), new UTF8Encoding(true));
        return weapons;
    }

    /// <summary>
    /// A null attack adds nothing. Entries read like "primary hit SomePrefab" or "secondary
    /// projectile SomePrefab".
    /// </summary>
    private static void CollectEffects(List<string> into, string label, Attack attack)
    {
        if (attack == null)
        {
            return;
        }
        AddList(into, label + " start", attack.m_startEffect);
        AddList(into, label + " trail", attack.m_trailStartEffect);
        AddList(into, label + " trigger", attack.m_triggerEffect);
        AddList(into, label + " burst", attack.m_burstEffect);
        AddList(into, label + " hit", attack.m_hitEffect);
        AddList(into, label + " hit ground", attack.m_hitTerrainEffect);
        if (attack.m_attackProjectile != null)
        {
            into.Add(label + " projectile " + attack.m_attackProjectile.name);
        }
    }

    private static void AddList(List<string> into, string label, EffectList list)
    {
        // A null list or null prefab array adds nothing; null entries and entries without a prefab
        // are skipped one by one.
        if (list?.m_effectPrefabs == null)
        {
            return;
        }
        foreach (EffectList.EffectData effect in list.m_effectPrefabs)
        {
            if (effect?.m_prefab != null)
            {
                into.Add(label + " " + effect.m_prefab.name);
            }
        }
    }

    /// <summary>
    /// Builds the path from just below root down to t. For root/Blade/Glow this gives "Blade/Glow",
    /// and root itself gives just its own name.
    /// </summary>
    private static string PathOf(Transform t, Transform root)
    {
        string path = t.name;
        for (Transform p = t.parent; p != null && p != root; p = p.parent)
        {
            path = p.name + "/" + path;
        }
        return path;
    }

    private static string Hex(Color c)
    {
        // Channels are clamped to 0..1 first, so an HDR colour such as (2, 0.5, 0) is written as
        // (1, 0.5, 0); alpha is dropped.
        return "#" + ColorUtility.ToHtmlStringRGB(new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b)));
    }

    private static string ColorName(Color c)
    {
        // Hue and brightness come from the clamped colour, but the transparency test below reads
        // the alpha of the colour as given.
        Color.RGBToHSV(new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b)), out float h, out float s, out float v);
        // Very dark or nearly transparent colours are "none", and callers leave "none" out of the
        // colour list.
        if (v < 0.08f || c.a < 0.02f)
        {
            return "none";
        }
        // Colours with saturation below 0.2 have no useful hue, so they are named by brightness
        // only.
        if (s < 0.2f)
        {
            return v > 0.7f ? "white" : "grey";
        }
        float hue = h * 360f;
        // Red covers both ends of the hue circle. Example: (1, 0.5, 0) has hue 30, so it is named
        // orange.
        if (hue < 15f || hue >= 340f)
        {
            return "red";
        }
        if (hue < 40f)
        {
            return "orange";
        }
        if (hue < 70f)
        {
            return "yellow";
        }
        if (hue < 160f)
        {
            return "green";
        }
        if (hue < 200f)
        {
            return "cyan";
        }
        if (hue < 260f)
        {
            return "blue";
        }
        if (hue < 300f)
        {
            return "purple";
        }
        return "pink";
    }
}
