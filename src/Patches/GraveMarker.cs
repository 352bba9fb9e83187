/*
 * Tags the local player's tombstone with the active gear set and, when that grave is looted,
 * switches back to that set first. CreatingOwnGrave is up only for the local player's
 * CreateTombStone call, and TombStone.Setup writes the tag during that call. On Interact, every
 * grave's inventory is registered for IsGrave. An own, tagged grave whose set differs from the
 * active one, and which holds items at set-owned cells, triggers a switch. If the switch fails,
 * ForceWindow makes EasyFitInInventory answer false until Interact returns, and its finalizer
 * clears the flag.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using BraneNo.Core;

namespace BraneNo.Patches;

/// <summary>
/// Tags the local player's grave with the gear set active at death, and remembers
/// which inventories belong to graves.
/// </summary>
internal static class GraveMarker
{
    internal const string ZdoKey = "BraneNo.Set";

    /// <summary>
    /// Keys are held weakly, so registering a grave's inventory does not keep it alive. The null
    /// value only marks membership.
    /// </summary>
    private static readonly ConditionalWeakTable<Inventory, object> s_graves = new();

    // Set while the local player's own grave is being created.
    internal static bool CreatingOwnGrave;

    internal static void Register(Inventory inventory)
    {
        // The lookup comes first because ConditionalWeakTable.Add throws on a key that is already
        // present. This makes repeat registration harmless.
        if (inventory != null && !s_graves.TryGetValue(inventory, out _)) s_graves.Add(inventory, null);
    }

    internal static bool IsGrave(Inventory inventory) =>
        inventory != null && s_graves.TryGetValue(inventory, out _);
}

[HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
internal static class Player_CreateTombStone_Patch
{
    private static void Prefix(Player __instance)
    {
        GraveMarker.CreatingOwnGrave = __instance == Player.m_localPlayer;
        if (GraveMarker.CreatingOwnGrave && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoTombstone))
            Trinkets.ClearFlags(__instance);
    }

    /// <summary>
    /// A finalizer runs even when CreateTombStone throws, so the flag never stays set and
    /// Equipment.IsLocalReady is not left blocked.
    /// </summary>
    private static void Finalizer() => GraveMarker.CreatingOwnGrave = false;
}

[HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup))]
internal static class TombStone_Setup_Patch
{
    private static void Postfix(TombStone __instance)
    {
        var player = Player.m_localPlayer;
        var nview = __instance.GetComponent<ZNetView>();
        if (!GraveMarker.CreatingOwnGrave || player == null || nview == null || !nview.IsValid()) return;
        // The set index is stored plus one, so a missing key reads back as the default 0, which
        // becomes -1 (untagged). For example, active set 2 is stored as 3.
        nview.GetZDO().Set(GraveMarker.ZdoKey, GearholdState.ActiveSet(player) + 1);
    }
}

[HarmonyPatch(typeof(TombStone), nameof(TombStone.Interact))]
internal static class TombStone_Interact_Patch
{
    // Forces the loot window open when switching to the grave's set failed.
    internal static bool ForceWindow;

    private static void Prefix(TombStone __instance, Humanoid character, bool hold)
    {
        ForceWindow = false;
        var player = character as Player;
        var nview = __instance.GetComponent<ZNetView>();
        // Registration happens before any early return, so hold interactions and other players'
        // graves are registered too. A grave without a Container passes null, which Register
        // ignores.
        GraveMarker.Register(__instance.GetComponent<Container>()?.GetInventory());
        if (hold || player == null || player != Player.m_localPlayer || !GearholdState.IsReady(player)
            || nview == null || !nview.IsValid()) return;

        var zdo = nview.GetZDO();
        int set = zdo.GetInt(GraveMarker.ZdoKey, 0) - 1;
        // Untagged or out-of-range values are dropped, and only graves whose owner matches the
        // local profile's player ID go on.
        if (set < 0 || set >= Topology.SetCount
            || zdo.GetLong(ZDOVars.s_owner, 0L) != Game.instance.GetPlayerProfile().GetPlayerID())
            return;
        // No switch happens when the grave's set is already active or when none of its items sits
        // at a cell the player's set owns.
        if (set == GearholdState.ActiveSet(player) || !HasSetGear(__instance, player)) return;

        // Switch to the grave's set first so its gear lands in that set's slots.
        if (!SetSwitcher.TrySwitch(player, set))
        {
            ForceWindow = true;
            player.Message(MessageHud.MessageType.Center, $"This gear belongs to set {set + 1}");
        }
    }

    private static void Finalizer() => ForceWindow = false;

    private static bool HasSetGear(TombStone grave, Player player)
    {
        foreach (var item in grave.GetComponent<Container>().GetInventory().GetAllItems())
            if (Topology.IsSetOwned(player, item.m_gridPos)) return true;
        return false;
    }
}

[HarmonyPatch(typeof(TombStone), nameof(TombStone.EasyFitInInventory))]
internal static class TombStone_EasyFit_Patch
{
    private static void Postfix(ref bool __result)
    {
        // This only applies while Interact runs, because that patch's finalizer clears ForceWindow
        // afterward.
        if (TombStone_Interact_Patch.ForceWindow) __result = false;
    }
}
