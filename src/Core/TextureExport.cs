/*
 * Export polls for the hotkey each call and, when it fires, walks every item prefab of the
 * armor-like types in the item database. Each armor material and renderer material goes to
 * Describe, which adds report lines and saves its metal and gloss textures, and Save, which writes
 * one PNG. A single set of handled textures is shared by all these calls, so each texture is
 * written at most once per export. The 0 or 1 returned by each save adds up to the total shown to
 * the player.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BraneNo.Core
{
    // Dev helper (Ctrl+Shift+F10): dump the textures of all armor items, with a report of their
    // materials, into <config>/BraneNo-textures.
    internal static class TextureExport
    {
        internal static void Tick()
        {
            // Both a Control key and a Shift key must be held; GetKeyDown is true only in the
            // frame F10 goes down, so holding F10 does not repeat the export.
            if ((!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)) ||
                (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)) ||
                !Input.GetKeyDown(KeyCode.F10)) return;
            try
            {
                // An exception from any step is caught and logged below; PNGs written before it
                // stay on disk, but the report is not written, since it is only written after
                // every prefab.
                var count = Export(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "BraneNo-textures"));
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Gearhold: " + count + " textures exported (config/BraneNo-textures)");
            }
            catch (Exception e) { Plugin.Log.LogError("Gearhold texture export failed: " + e); }
        }

        /// <summary>
        /// These IDs are checked with HasProperty before reading, so a material without the slot
        /// gives null, which Save skips.
        /// </summary>
        private static readonly int s_chestTex = Shader.PropertyToID("_ChestTex");
        private static readonly int s_legsTex = Shader.PropertyToID("_LegsTex");

        private static int Export(string folder)
        {
            System.IO.Directory.CreateDirectory(folder);
            var done = new HashSet<Texture>();
            var report = new StringBuilder();
            var count = 0;
            // With no item database it returns 0, though the folder has already been created.
            if (ObjectDB.instance == null) return 0;
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                var type = drop.m_itemData.m_shared.m_itemType;
                // Shields are exported along with the four armor types; every other item type is
                // skipped.
                if (type != ItemDrop.ItemData.ItemType.Chest && type != ItemDrop.ItemData.ItemType.Legs &&
                    type != ItemDrop.ItemData.ItemType.Helmet && type != ItemDrop.ItemData.ItemType.Shoulder && type != ItemDrop.ItemData.ItemType.Shield) continue;

                var armor = drop.m_itemData.m_shared.m_armorMaterial;
                if (armor != null)
                {
                    count += Describe(folder, prefab.name, "armorMaterial", armor, report, done);
                    count += Save(folder, prefab.name, "chest", armor.HasProperty(s_chestTex) ? armor.GetTexture(s_chestTex) : null, done);
                    count += Save(folder, prefab.name, "legs", armor.HasProperty(s_legsTex) ? armor.GetTexture(s_legsTex) : null, done);
                }
                // Passing true also includes inactive children; only mesh and skinned mesh
                // renderers are kept.
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer) continue;
                    foreach (var material in renderer.sharedMaterials)
                    {
                        if (material != null && material.HasProperty("_MainTex")) count += Save(folder, prefab.name, "model", material.GetTexture("_MainTex"), done);
                        count += Describe(folder, prefab.name, renderer.name, material, report, done);
                    }
                }
            }
            // The report is rewritten on each export, replacing the previous one.
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "materials.txt"), report.ToString());
            return count;
        }

        private static int Describe(string folder, string item, string where, Material material, StringBuilder report, HashSet<Texture> done)
        {
            if (material == null || material.shader == null) return 0;
            var count = 0;
            // Each material gets a line such as "item | renderer | material | shader", followed by
            // one indented line per texture property.
            report.Append(item).Append(" | ").Append(where).Append(" | ").Append(material.name).Append(" | ").Append(material.shader.name).AppendLine();
            for (var i = 0; i < material.shader.GetPropertyCount(); i++)
            {
                if (material.shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
                var property = material.shader.GetPropertyName(i);
                var texture = material.GetTexture(property);
                report.Append("    ").Append(property).Append(" = ").Append(texture != null ? texture.name + " " + texture.width + "x" + texture.height : "-").AppendLine();
                // This is a case-insensitive substring match: a property named "_MetallicGlossMap"
                // is saved with kind "MetallicGlossMap". Other texture properties are only listed.
                if (texture != null && (property.IndexOf("Metal", StringComparison.OrdinalIgnoreCase) >= 0 || property.IndexOf("Gloss", StringComparison.OrdinalIgnoreCase) >= 0))
                    count += Save(folder, item, property.TrimStart('_'), texture, done);
            }
            return count;
        }

        private static int Save(string folder, string item, string kind, Texture texture, HashSet<Texture> done)
        {
            // A texture shared by several items is saved once, under the name of the first item
            // that reached it.
            if (texture == null || !done.Add(texture)) return 0;
            var readable = TextureDye.ReadBack(texture, 1024, false);
            try
            {
                var name = item + "__" + kind + "__" + texture.name;
                // The name has the form item__kind__texture, with each character that is invalid
                // in a file name replaced by "_".
                foreach (var c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, name + ".png"), readable.EncodeToPNG());
                return 1;
            }
            finally { UnityEngine.Object.Destroy(readable); }
        }
    }
}
