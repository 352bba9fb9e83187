using System;
using System.Collections.Generic;
using UnityEngine;

using HarmonyLib;
using BraneNo.Patches;

namespace BraneNo.Core;

/// Gives the player's worn and held gear its dye.
///
/// Armour is dyed per renderer with property blocks: either the hue, saturation and value floats of a
/// hue shader, or a dyed copy of the material's main texture. The body's chest and legs textures are
/// replaced on the body's own material.
internal static class DyeRenderer {
    /// <summary>
    /// These names must match the game's private fields. The FieldRefs are resolved once, when the
    /// class is first used.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> s_vis =
        AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> s_helmet =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> s_left =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> s_right =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> s_rightBack =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightBackItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> s_leftBack =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftBackItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> s_chest =
        AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_chestItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> s_legs =
        AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_legItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> s_shoulder =
        AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_shoulderItemInstances");

    // The hashes of the items the game currently shows in each slot.
    private static readonly AccessTools.FieldRef<VisEquipment, int> s_chestHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> s_legHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> s_leftHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> s_leftBackHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftBackItemHash");

    private static readonly int s_hue = Shader.PropertyToID("_Hue");
    private static readonly int s_saturation = Shader.PropertyToID("_Saturation");
    private static readonly int s_value = Shader.PropertyToID("_Value");
    private static readonly int s_chestTex = Shader.PropertyToID("_ChestTex");
    private static readonly int s_legsTex = Shader.PropertyToID("_LegsTex");
    private static readonly int s_chestMetal = Shader.PropertyToID("_ChestMetal");
    private static readonly int s_legsMetal = Shader.PropertyToID("_LegsMetal");

    /// <summary>
    /// One block is reused for every renderer. Each use refills it with GetPropertyBlock before
    /// setting values.
    /// </summary>
    private static readonly MaterialPropertyBlock s_block = new MaterialPropertyBlock();

    private static readonly Dictionary<Texture, Texture> s_metalOf = new Dictionary<Texture, Texture>();
    private static readonly HashSet<string> s_reported = new HashSet<string>();
    /// The renderers whose main texture we have replaced through a property block. Ours to clear.
    private static readonly HashSet<Renderer> s_textured = new HashSet<Renderer>();

    private static float s_nextError;

    /// The texture the game drew this piece with: the body's original texture for chest and legs when
    /// there is one, else the first main texture of the piece's instances, else the item's prefab's.
    internal static Texture BaseTexture(Player player, Transmog.Piece piece) {
        VisEquipment vis = player != null ? s_vis(player) : null;
        if (vis == null) return null;

        if (piece == Transmog.Piece.Chest) {
            Texture body = OriginalBody(s_chestTex, s_chestHash(vis));
            if (body != null) return body;
        }
        if (piece == Transmog.Piece.Legs) {
            Texture body = OriginalBody(s_legsTex, s_legHash(vis));
            if (body != null) return body;
        }

        var objects = new List<GameObject>();
        switch (piece) {
        case Transmog.Piece.Helmet:
            objects.Add(s_helmet(vis));
            break;
        case Transmog.Piece.Chest:
            if (s_chest(vis) != null) objects.AddRange(s_chest(vis));
            break;
        case Transmog.Piece.Legs:
            if (s_legs(vis) != null) objects.AddRange(s_legs(vis));
            break;
        case Transmog.Piece.Shoulder:
            if (s_shoulder(vis) != null) objects.AddRange(s_shoulder(vis));
            break;
        case Transmog.Piece.Shield:
            if (IsShield(s_leftHash(vis))) objects.Add(s_left(vis));
            if (IsShield(s_leftBackHash(vis))) objects.Add(s_leftBack(vis));
            break;
        }

        foreach (GameObject go in objects) {
            Texture tex = MainTextureOf(go);
            if (tex != null) return tex;
        }
        return ItemTexture(player, piece);
    }

    /// The first main texture of the first mesh renderer that has one.
    private static Texture MainTextureOf(GameObject go) {
        if (go == null) return null;
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true)) {
            if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
            foreach (Material material in renderer.sharedMaterials) {
                if (material != null && material.HasProperty("_MainTex")
                        && material.GetTexture("_MainTex") != null) {
                    return material.GetTexture("_MainTex");
                }
            }
        }
        return null;
    }

    /// The texture of the prefab of the item in the piece's slot, or of the piece's look.
    private static Texture ItemTexture(Player player, Transmog.Piece piece) {
        ItemDrop.ItemData item;
        switch (piece) {
        case Transmog.Piece.Helmet:   item = Access.HelmetItem(player); break;
        case Transmog.Piece.Chest:    item = Access.ChestItem(player); break;
        case Transmog.Piece.Legs:     item = Access.LegItem(player); break;
        case Transmog.Piece.Shoulder: item = Access.ShoulderItem(player); break;
        default:                      item = Equipment.ItemIn(player, GearSlot.Shield); break;
        }
        return PrefabOf(item, Transmog.GetLook(player, piece));
    }

    /// The texture of the weapon as it is carried - its look's prefab, or its own.
    internal static Texture WeaponTexture(ItemDrop.ItemData weapon) {
        return PrefabOf(weapon, Transmog.GetItemLook(weapon));
    }

    /// The weapon's dye zones, from its look's prefab or its own.
    internal static ZoneSet WeaponZones(ItemDrop.ItemData weapon) {
        // "-" or an empty look uses the weapon's own drop prefab, as does a look ObjectDB does not
        // find.
        GameObject go = weapon != null && !string.IsNullOrEmpty(Transmog.GetItemLook(weapon))
                        && Transmog.GetItemLook(weapon) != Transmog.Hidden && ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab(Transmog.GetItemLook(weapon)) : null;
        return Zones.OfSet(TexturesOf(go != null ? go : weapon != null ? weapon.m_dropPrefab : null));
    }

    /// The metallic map recorded for a colour texture, if any.
    internal static Texture MetalOf(Texture colour) {
        Texture metal;
        return colour != null && s_metalOf.TryGetValue(colour, out metal) && metal != null ? metal : null;
    }

    /// Every main texture a model's renderers draw from, recording each one's metallic map on the way.
    internal static List<Texture> TexturesOf(GameObject go) {
        var result = new List<Texture>();
        if (go == null) return result;
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true)) {
            if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
            foreach (Material material in renderer.sharedMaterials) {
                if (material == null || !material.HasProperty("_MainTex")) continue;
                Texture tex = material.GetTexture("_MainTex");
                if (tex != null && !result.Contains(tex)) result.Add(tex);
                if (tex != null && material.HasProperty("_MetallicGlossMap")) {
                    Texture metal = material.GetTexture("_MetallicGlossMap");
                    if (metal != null) s_metalOf[tex] = metal;
                }
            }
        }
        return result;
    }

    /// The main texture of a look's prefab, or of the item's own; none for the "no look" value.
    private static Texture PrefabOf(ItemDrop.ItemData item, string look) {
        if (item == null || look == Transmog.Hidden) return null;
        GameObject prefab = !string.IsNullOrEmpty(look) && ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab(look) : item.m_dropPrefab;
        return MainTextureOf(prefab != null ? prefab : item.m_dropPrefab);
    }

    /// The armour material of the item with this hash.
    private static Material ArmorMaterialOf(int itemHash) {
        GameObject prefab = itemHash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return null;
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        return drop?.m_itemData.m_shared.m_armorMaterial;
    }

    /// The body texture (_ChestTex/_LegsTex) of the item's armour material - the original, never the
    /// dyed copy on the body.
    private static Texture OriginalBody(int textureId, int itemHash) {
        if (itemHash == 0) return null;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        Material material = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_armorMaterial : null;
        return material != null && material.HasProperty(textureId) ? material.GetTexture(textureId) : null;
    }

    /// Re-dye everything the player is wearing and holding, then apply the weapon glow.
    internal static void Apply(Player player) {
        VisEquipment vis = player != null ? s_vis(player) : null;
        if (vis == null) return;
        ApplyTo(player, vis);

        // The weapon's own glow, after the dye and independent of it.
        try { GlowRenderer.ApplyTo(player, vis); }
        catch (Exception e) { Plugin.Log.LogError("Gearhold weapon glow failed: " + e); }
    }

    /// The zones of the textures a piece is drawn from.
    internal static ZoneSet ZonesOf(Player player, Transmog.Piece piece) {
        return Zones.OfSet(PieceTextures(player, piece));
    }

    /// The textures a piece of the player's is drawn from - the body's original texture first, then
    /// those of the piece's instances, in the order the renderers read them.
    private static List<Texture> PieceTextures(Player player, Transmog.Piece piece) {
        var result = new List<Texture>();
        VisEquipment vis = player != null ? s_vis(player) : null;
        if (vis == null) return result;

        Texture body = piece == Transmog.Piece.Chest ? OriginalBody(s_chestTex, s_chestHash(vis))
            : piece == Transmog.Piece.Legs ? OriginalBody(s_legsTex, s_legHash(vis)) : null;
        if (body != null) {
            result.Add(body);
            int metal = piece == Transmog.Piece.Chest ? s_chestMetal : s_legsMetal;
            Material armor = ArmorMaterialOf(piece == Transmog.Piece.Chest ? s_chestHash(vis) : s_legHash(vis));
            if (armor != null && armor.HasProperty(metal) && armor.GetTexture(metal) != null) {
                s_metalOf[body] = armor.GetTexture(metal);
            }
        }

        var objects = new List<GameObject>();
        switch (piece) {
        case Transmog.Piece.Helmet:   objects.Add(s_helmet(vis)); break;
        case Transmog.Piece.Chest:    if (s_chest(vis) != null) objects.AddRange(s_chest(vis)); break;
        case Transmog.Piece.Legs:     if (s_legs(vis) != null) objects.AddRange(s_legs(vis)); break;
        case Transmog.Piece.Shoulder: if (s_shoulder(vis) != null) objects.AddRange(s_shoulder(vis)); break;
        case Transmog.Piece.Shield:
            if (IsShield(s_leftHash(vis))) objects.Add(s_left(vis));
            if (IsShield(s_leftBackHash(vis))) objects.Add(s_leftBack(vis));
            break;
        }
        foreach (GameObject go in objects) {
            foreach (Texture tex in TexturesOf(go)) if (!result.Contains(tex)) result.Add(tex);
        }

        // A piece with nothing drawn falls back to its item's prefab.
        if (result.Count == 0) {
            Texture item = ItemTexture(player, piece);
            if (item != null) result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Pieces whose zones all share one colour and are not a target skip the zone lookup. A model
    /// with fewer than two zones is also painted as one colour unless the dye is a target.
    /// </summary>
    private static Plan PlanFor(Player player, Transmog.Piece piece) {
        DyeValue[] dyes = ZoneFlash.Modify(player, piece, Dye.GetZones(player, piece));

        // One colour over every zone needs no zones; different colours, or a target, are painted
        // zone by zone.
        bool uniform = true;
        for (int i = 1; i < dyes.Length; i++) {
            if (!dyes[i].SameAs(dyes[0])) uniform = false;
        }
        bool target = dyes.Length > 0 && dyes[0].IsTarget;
        ZoneSet zones = uniform && !target ? null : ZonesOf(player, piece);
        if (zones == null || zones.Count < 2 && !target) return new Plan { Dyes = dyes };

        // One colour for every zone the model has: a single colour covers them all, and zones beyond
        // the saved ones are left neutral.
        var seeds = new DyeValue[zones.Count];
        // With one saved colour every zone gets it. Otherwise zone i takes colour i, and zones
        // beyond the saved ones get a default DyeValue: three zones with two colours give [d0, d1,
        // default].
        for (int i = 0; i < seeds.Length; i++) seeds[i] = dyes.Length == 1 ? dyes[0]
            : i < dyes.Length ? dyes[i] : new DyeValue();
        return new Plan { Dyes = seeds, Zones = zones };
    }

    /// Dyes everything in one texture-dye pass; failures are logged at most every five seconds.
    internal static void ApplyTo(Player player, VisEquipment vis) {
        // The pass is keyed by the player's instance ID.
        TextureDye.BeginPass(player.GetInstanceID());
        try {
            ApplyAll(player, vis);
        } catch (Exception e) {
            // Unscaled time keeps the limit working while the game is paused or slowed. With
            // s_nextError starting at 0 the first failure is always logged; one at 12.0 s silences
            // the rest until 17.0 s.
            if (Time.unscaledTime >= s_nextError) {
                s_nextError = Time.unscaledTime + 5f;
                Plugin.Log.LogError("Gearhold dye failed: " + e);
            }
        } finally {
            // The pass always ends, even when dyeing throws partway.
            TextureDye.EndPass();
        }
    }

    private static void ApplyAll(Player player, VisEquipment vis) {
        Dyed(Transmog.Piece.Helmet, DyeObject(s_helmet(vis), PlanFor(player, Transmog.Piece.Helmet)), s_helmet(vis), player);

        // The chest and legs plans are kept for the body textures below, so the pieces and the
        // body get the same colours.
        Plan chestPlan = PlanFor(player, Transmog.Piece.Chest);
        Dyed(Transmog.Piece.Chest, DyeObjects(s_chest(vis), chestPlan),
            s_chest(vis) != null && s_chest(vis).Count > 0 ? s_chest(vis)[0] : null, player);

        Plan legsPlan = PlanFor(player, Transmog.Piece.Legs);
        Dyed(Transmog.Piece.Legs, DyeObjects(s_legs(vis), legsPlan),
            s_legs(vis) != null && s_legs(vis).Count > 0 ? s_legs(vis)[0] : null, player);

        // Shoulders are dyed but never reported.
        DyeObjects(s_shoulder(vis), PlanFor(player, Transmog.Piece.Shoulder));

        // One plan serves both shield positions, held and on the back.
        Plan shieldPlan = PlanFor(player, Transmog.Piece.Shield);
        if (IsShield(s_leftHash(vis))) Dyed(Transmog.Piece.Shield, DyeObject(s_left(vis), shieldPlan), s_left(vis), player);
        if (IsShield(s_leftBackHash(vis))) Dyed(Transmog.Piece.Shield, DyeObject(s_leftBack(vis), shieldPlan), s_leftBack(vis), player);

        // The body's chest and legs textures, dyed from the items' armour materials.
        if (vis.m_bodyModel != null) {
            // Renderer.material gives the body renderer its own material instance, so the texture
            // swap does not reach other users of the shared material.
            Material body = vis.m_bodyModel.material;
            DyeBody(body, s_chestTex, s_chestHash(vis), chestPlan);
            DyeBody(body, s_legsTex, s_legHash(vis), legsPlan);
        }

        // The held and sheathed items: from the synced record when there is one, else by what is equipped.
        ColorSync.Record record;
        // Record slots 0 to 3 map to right, left, right back and left back. With no zones given,
        // each model's own textures set the zones. A shield keeps the shield dye given above.
        if (ColorSync.TryGet(player, out record)) {
            DyeWeaponCore(s_right(vis), record.Weapon(ColorSync.Right).Dyes, null);
            if (!IsShield(s_leftHash(vis))) DyeWeaponCore(s_left(vis), record.Weapon(ColorSync.Left).Dyes, null);
            DyeWeaponCore(s_rightBack(vis), record.Weapon(ColorSync.RightBack).Dyes, null);
            if (!IsShield(s_leftBackHash(vis))) DyeWeaponCore(s_leftBack(vis), record.Weapon(ColorSync.LeftBack).Dyes, null);
        } else {
            ItemDrop.ItemData sheathed = Equipment.ItemIn(player, GearSlot.Holster);
            DyeWeapon(player, s_right(vis), Access.RightItem(player));
            DyeWeapon(player, s_left(vis), Access.LeftItem(player));
            // A hidden hand item wins. Otherwise the holster item is tried on both back positions,
            // and DyeWeapon drops anything that is not a weapon.
            DyeWeapon(player, s_rightBack(vis), Access.HiddenRightItem(player) ?? sheathed);
            DyeWeapon(player, s_leftBack(vis), Access.HiddenLeftItem(player) ?? sheathed);
        }
    }

    /// One warning per piece and model whose dye did not reach a renderer.
    private static void Dyed(Transmog.Piece piece, int touched, GameObject sample, Player player) {
        // Warns only when a dyed piece reached no renderer. s_reported.Add returns false for a
        // piece and model name already seen, so each pair is reported once.
        if (touched > 0 || sample == null || !Dye.IsDyed(player, piece)
                || !s_reported.Add(piece.ToString() + "/" + sample.name)) return;
        var renderers = new System.Text.StringBuilder();
        foreach (Renderer renderer in sample.GetComponentsInChildren<Renderer>(true)) {
            foreach (Material material in renderer.sharedMaterials) {
                if (material != null) renderers.Append(renderer.GetType().Name).Append(':')
                    .Append(material.shader != null ? material.shader.name : "-").Append(' ');
            }
        }
        Plugin.Log.LogWarning($"Gearhold: the dye of {piece} ({sample.name}) changed nothing. Renderers: {renderers}");
    }
    /// <summary>
    /// A hash of 0 or an unknown prefab is not a shield.
    /// </summary>
    private static bool IsShield(int hash) {
        GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
    }

    /// How many of a group's renderers the dye reached.
    private static int DyeObjects(List<GameObject> objects, Plan plan) {
        int touched = 0;
        if (objects == null) return 0;

        foreach (GameObject go in objects) touched += DyeObject(go, plan);
        return touched;
    }

    /// <summary>
    /// Returns how many material slots got a dye. A renderer holds either hue floats or a dyed
    /// texture per slot, never both from one call. The order is neutral clear, then hue floats for
    /// a uniform plan, then a texture copy, then floats when no texture exists.
    /// </summary>
    private static int DyeObject(GameObject go, Plan plan) {
        int touched = 0;
        if (go == null) return 0;

        // A texture we put on a renderer earlier is cleared before it is dyed again.
        s_textured.RemoveWhere(r => r == null);
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) {
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
            Material[] materials = r.sharedMaterials;
            // Clears every slot of a renderer we textured before. Without this, an old dyed
            // _MainTex would stay under new hue floats or a neutral dye. Renderers we never
            // textured keep their blocks.
            if (s_textured.Remove(r)) {
                for (int m = 0; m < materials.Length; m++) r.SetPropertyBlock(null, m);
            }
            for (int i = 0; i < materials.Length; i++) {
                Material material = materials[i];
                if (material == null) continue;

                bool hasHue = material.HasProperty(s_hue);
                Texture tint = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
                DyeValue dye = plan.First;
                // Only hue-shader slots are cleared here. Texture-only slots were already cleared
                // above if we had dyed them.
                if (plan.Uniform && dye.IsNeutral) {
                    // No colour: the game's own values.
                    if (hasHue) r.SetPropertyBlock(null, i);
                    continue;
                }

                // A uniform dye on a hue shader uses the floats even when the material has a
                // texture, so no texture copy is made.
                if (plan.Uniform && hasHue) {
                    // The shared block is filled from this renderer and slot first, so values it
                    // already carries are kept. Nothing is left over from the renderer handled
                    // before it.
                    r.GetPropertyBlock(s_block, i);
                    s_block.SetFloat(s_hue, Scale(material.shader, "_Hue", dye.Hue / 180f, true));
                    s_block.SetFloat(s_saturation, Scale(material.shader, "_Saturation", dye.Saturation / 100f, false));
                    s_block.SetFloat(s_value, Scale(material.shader, "_Value", dye.Brightness / 100f, false));
                    r.SetPropertyBlock(s_block, i);
                    touched++;
                    continue;
                }

                // Zoned plans and shaders without hue floats both end up here whenever the slot
                // has a main texture.
                if (tint != null) {
                    // A dyed copy of the texture; the hue floats are zeroed so they do not colour it again.
                    Texture tex = plan.Uniform ? TextureDye.Get(tint, dye, false)
                        : TextureDye.GetZoned(tint, plan.Zones, plan.Dyes, false);
                    r.GetPropertyBlock(s_block, i);
                    s_block.SetTexture("_MainTex", tex);
                    if (hasHue) {
                        s_block.SetFloat(s_hue, 0f);
                        s_block.SetFloat(s_saturation, 0f);
                        s_block.SetFloat(s_value, 0f);
                    }
                    r.SetPropertyBlock(s_block, i);
                    s_textured.Add(r);
                    touched++;
                    continue;
                }
                // No texture to dye: the hue floats are all there is.
                if (hasHue) {
                    r.GetPropertyBlock(s_block, i);
                    s_block.SetFloat(s_hue, Scale(material.shader, "_Hue", dye.Hue / 180f, true));
                    s_block.SetFloat(s_saturation, Scale(material.shader, "_Saturation", dye.Saturation / 100f, false));
                    s_block.SetFloat(s_value, Scale(material.shader, "_Value", dye.Brightness / 100f, false));
                    r.SetPropertyBlock(s_block, i);
                    touched++;
                }
            }
        }
        return touched;
    }

    private static void DyeWeapon(Player player, GameObject go, ItemDrop.ItemData item) {
        if (go == null || item == null || !Transmog.IsWeapon(item)) return;

        DyeValue[] specific = ZoneFlash.ModifyItem(item, Dye.GetItemZones(item));
        // Zones come from the look's prefab only when the item itself is dyed. Otherwise they come
        // from the textures of the model shown.
        DyeWeaponCore(go, specific, Dye.ItemDyed(item) ? WeaponZones(item) : null);
    }

    /// The zone-by-zone weapon dye over the zones given, or, with none, over those of the model's own
    /// textures. A previous dye is always cleared first.
    private static void DyeWeaponCore(GameObject go, DyeValue[] dyes, ZoneSet baseZones) {
        if (go == null) return;
        bool coloured = false;
        foreach (DyeValue dye in dyes) {
            if (!dye.IsNeutral) coloured = true;
        }
        // Destroyed Unity objects compare equal to null, so this drops renderers that no longer
        // exist before the set is used.
        s_textured.RemoveWhere(r => r == null);
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) {
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
            Material[] materials = r.sharedMaterials;
            if (s_textured.Remove(r)) {
                for (int m = 0; m < materials.Length; m++) r.SetPropertyBlock(null, m);
            }
            if (!coloured) continue;

            for (int i = 0; i < materials.Length; i++) {
                Material material = materials[i];
                Texture tex = material != null && material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
                if (tex == null) continue;

                ZoneSet zones = baseZones ?? Zones.OfSet(TexturesOf(go));
                var seeds = new DyeValue[zones.Count];
                for (int z = 0; z < seeds.Length; z++) seeds[z] = dyes.Length == 1 ? dyes[0]
                    : z < dyes.Length ? dyes[z] : new DyeValue();

                r.GetPropertyBlock(s_block, i);
                s_block.SetTexture("_MainTex", TextureDye.GetZoned(tex, zones, seeds, false));
                r.SetPropertyBlock(s_block, i);
                s_textured.Add(r);
            }
        }
    }

    /// The value of a shader property for a display amount: hue spans half its range either way, the
    /// others scale to the range's upper limit when positive and its lower one when negative. A property
    /// with no range is read as -1..1.
    private static float Scale(Shader shader, string property, float amount, bool hue) {
        // Worked example: a property with no range reads as -1..1, so a hue of 90 gives 90/180 =
        // 0.5 and 0.5 * 2 / 2 = 0.5. For a saturation range of 0..2, +50 gives 0.5 * 2 = 1.0,
        // while -50 gives 0.5 * 0 = 0, because a lower limit of 0 leaves nothing to go below.
        int p = shader.FindPropertyIndex(property);
        Vector2 range = p >= 0 && shader.GetPropertyType(p) == UnityEngine.Rendering.ShaderPropertyType.Range ? shader.GetPropertyRangeLimits(p) : new Vector2(-1f, 1f);
        if (hue) return amount * (range.y - range.x) / 2f;
        return amount >= 0f ? amount * range.y : -amount * range.x;
    }

    /// Puts the dyed copy of the body's original texture on the body, when it is not there already.
    private static void DyeBody(Material body, int textureId, int itemHash, Plan plan) {
        // Returns without touching the body when the item has no original texture for this slot.
        Texture source = OriginalBody(textureId, itemHash);
        if (source == null) return;

        Texture dyed;
        if (!plan.Uniform) {
            dyed = TextureDye.GetZoned(source, plan.Zones, plan.Dyes, true);
        } else {
            // A neutral uniform dye puts the original back, undoing an earlier dye.
            dyed = plan.First.IsNeutral ? source : TextureDye.Get(source, plan.First, true);
        }
        // Setting the texture only when it differs avoids reassigning it on every pass.
        if (body.GetTexture(textureId) != dyed) body.SetTexture(textureId, dyed);
    }

    /// The colours for a piece, and the zones they go on when they differ between zones.
    private sealed class Plan {
        public DyeValue[] Dyes;
        public ZoneSet Zones;

        public bool Uniform => Zones == null;

        /// <summary>
        /// A plan with no colours has no first colour.
        /// </summary>
        public DyeValue First => Dyes[0];
    }
}
