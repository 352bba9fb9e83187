/*
 * Builds an overlay on the game's inventory where the player picks a different appearance for each
 * outfit piece or carried weapon, dyes it whole or zone by zone, and sets a weapon's glow and
 * shine. OpenForPiece, OpenForWeapon and OpenWeaponsTab each record undo steps once per session
 * into the s_revert chain, then call Open. Open destroys every control under s_content and lays
 * the panel out again, and each click handler ends by reopening the same tab. Slider dye changes
 * wait in s_pending until Tick lets them through. Close either flushes that change and keeps
 * everything, or runs the revert chain; in both cases it hands back the held item and hides the
 * inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraneNo.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneNo.UI
{
    /// <summary>The look and colour menu: a panel over the inventory with a tab for each
    /// piece of the outfit and one for weapons, the looks of the chosen tab in a grid,
    /// the body on the right and a colour picker under it. Click a look and you wear
    /// it; the body turns that way at once.</summary>
    internal static class SkinMenu
    {
        /// <summary>
        /// Outfit tabs in strip order. Index i matches glyph i in Open, and index 5, one past the
        /// end, is the weapons tab. Presets read and draw their looks in this same order.
        /// </summary>
        private static readonly Transmog.Piece[] s_pieces =
        {
            Transmog.Piece.Helmet, Transmog.Piece.Chest, Transmog.Piece.Legs, Transmog.Piece.Shoulder, Transmog.Piece.Shield
        };

        /// <summary>The weapons whose look, dye and effects have been recorded this
        /// session, so closing without saving can put them back.</summary>
        private static readonly HashSet<ItemDrop.ItemData> s_weaponsCaptured = new HashSet<ItemDrop.ItemData>();

        /// <summary>
        /// The inventory the overlay was built under; when InventoryGui.instance is a different
        /// object, Open builds a fresh overlay.
        /// </summary>
        private static InventoryGui s_gui;
        /// <summary>
        /// Full-screen dimmer that parents the whole menu; whether it is active is what IsOpen
        /// reports.
        /// </summary>
        private static RectTransform s_blocker;
        /// <summary>
        /// The panel itself, resized and rescaled on every Open.
        /// </summary>
        private static RectTransform s_menu;
        /// <summary>
        /// Parent of every rebuilt control, so a redraw only has to clear this one transform's
        /// children.
        /// </summary>
        private static RectTransform s_content;
        /// <summary>
        /// Multicast delegate of undo steps: one for the outfit set and one for each weapon touched
        /// this session. It runs only when Close is called without save.
        /// </summary>
        private static Action s_revert;
        /// <summary>
        /// Set on the first outfit tab of a session, so the whole set's looks and dyes are recorded
        /// only once.
        /// </summary>
        private static bool s_setCaptured;
        /// <summary>
        /// Colour section tab: 0 colour, 1 glow, 2 shine. It survives reopening and sessions; Open
        /// shows colour instead when the weapon lacks the stored effect, without changing this
        /// value.
        /// </summary>
        private static int s_colourTab;
        /// <summary>
        /// Weapons per row in the weapons band; LookColumns is looks per row in the look grid.
        /// </summary>
        private const int Columns = 9;
        private const int LookColumns = 6;
        /// <summary>
        /// LookRow is the look grid's pitch in both directions and LookCell the drawn size of each
        /// cell; both are 96, so cells sit edge to edge.
        /// </summary>
        private const float LookCell = 96f;
        private const float LookRow = 96f;
        private const float Cell = 64f;
        private const float Pad = 20f;
        private const float ListWidth = 0f;
        private const float RightWidth = 488f;
        private const float PreviewHeight = 440f;
        private const float EffectsBlock = 126f;
        private const float ColorRow = 34f;
        private const float ColorHeader = 30f;
        private const float SwatchRow = 44f;
        private const float TabsExtra = 16f;
        /// <summary>
        /// Floor for the panel height, so short tabs do not make the window shrink and grow as you
        /// switch.
        /// </summary>
        private const float MinHeight = 880f;
        /// <summary>
        /// Sort order and search text are never reset by Close, so they carry across tabs and
        /// sessions.
        /// </summary>
        private static bool s_sortByPower;
        private static string s_search = "";

        // The weapon being dressed is put in your hand so its blade is drawn on the
        // preview; what you held before comes back when the menu closes.
        private static bool s_handsTaken;
        /// <summary>
        /// What was in the right hand, else the left, when the first weapon was put in hand for the
        /// preview; null when both hands were empty.
        /// </summary>
        private static ItemDrop.ItemData s_handBefore;
        /// <summary>
        /// The weapon last put in hand for the preview. RestoreHands acts only while this is still
        /// equipped.
        /// </summary>
        private static ItemDrop.ItemData s_handShown;

        /// <summary>
        /// True only while the overlay exists and is shown; Tick uses it to decide whether to drive
        /// the preview and zone checks.
        /// </summary>
        internal static bool IsOpen => s_blocker != null && s_blocker.gameObject.activeSelf;

        /// <summary>What the colour section was built for, so a change in the zones it
        /// shows (another look, an item taken off) redraws the menu.</summary>
        private static DyeTarget s_builtDye;
        /// <summary>
        /// Rebuilds the current tab. RedrawIfZonesChanged calls it when the zones differ from
        /// s_builtZoneId.
        /// </summary>
        private static Action s_builtReopen;
        /// <summary>
        /// Id of the zone set the colour section was drawn for; 0 when the target has no zones.
        /// </summary>
        private static int s_builtZoneId;
        /// <summary>
        /// Unscaled time before which no zone check runs.
        /// </summary>
        private static float s_nextZoneCheck;

        /// <summary>
        /// A set of delegates that lets one colour section drive an outfit piece, a weapon or a
        /// weapon effect without knowing which. Zones may return null, which means a single zone.
        /// </summary>
        private sealed class DyeTarget
        {
            public Func<ZoneSet> Zones;
            public Func<DyeValue[]> Get;
            public Action<DyeValue> SetAll;
            /// <summary>
            /// Receives the chosen zone index and the total zone count, so the callee knows how
            /// many values to keep.
            /// </summary>
            public Action<int, int, DyeValue> SetZone;
            public Func<Texture> BaseTexture;
            public Action<int, int> Flash;
            /// <summary>
            /// Identity of the thing being coloured, compared with Equals so that switching item
            /// resets the zone selection.
            /// </summary>
            public object Key;
        }

        /// <summary>
        /// Vertical pitch of preset rows; PresetSlots is how many rows are always drawn, filled or
        /// not.
        /// </summary>
        private const float PresetRow = 84f;
        private const int PresetSlots = 8;

        /// <summary>
        /// Honoured only on outfit tabs. Close and every tab click clear it.
        /// </summary>
        private static bool s_presetsMode;
        /// <summary>
        /// The weapon last opened. OpenWeaponsTab returns to it while it is still in the inventory.
        /// </summary>
        private static ItemDrop.ItemData s_openWeapon;

        private const float ZoneRow = 46f;
        /// <summary>
        /// Selected zone, where -1 means ALL. s_zoneKey is the target Key that this index belongs
        /// to.
        /// </summary>
        private static int s_zone = -1;
        private static object s_zoneKey;

        /// <summary>A dye change waiting to be applied. Slider moves are throttled so a
        /// drag does not send a change every frame; a click or a typed value goes at once.</summary>
        private static Action s_pending;
        /// <summary>
        /// Stamped only when a change is queued into an empty slot; later replacements keep the
        /// stamp.
        /// </summary>
        private static float s_pendingSince;
        /// <summary>
        /// Time of the last flush. TickPending waits 0.2 s after it: a flush at 10.00 followed by a
        /// drag at 10.05 is released on the first Tick at or after 10.20.
        /// </summary>
        private static float s_lastApplied;
        /// <summary>The hue last set on the sliders, kept so a grey colour does not
        /// throw the hue slider back to red.</summary>
        private static float s_lastHue = -1f;
        /// <summary>The hue strip behind the hue slider, built once.</summary>
        private static Texture2D s_hueTexture;
        /// <summary>The sprite over the hue strip, made once with it.</summary>
        private static Sprite s_hueSprite;
        /// <summary>
        /// Added to the section's left padding to give the centre x of the slider captions.
        /// </summary>
        private const float ListTop = 62f;
        /// <summary>
        /// Size of the tab glyph buttons, and also the y of the search bar above them.
        /// </summary>
        private const float IconButton = 76f;

        /// <summary>Holds a slider's change until the throttle lets it through; the newest
        /// one replaces any still waiting.</summary>
        private static void QueueDye(Action apply)
        {
            // Only the first change stamps the time, so a steady drag does not keep pushing the
            // stamp forward.
            if (s_pending == null) s_pendingSince = Time.unscaledTime;
            // The newest closure replaces the one waiting, so only the latest colour of a drag is
            // ever applied.
            s_pending = apply;
        }

        /// <summary>The palette's fixed hues.</summary>
        private static readonly (string Name, float Hue)[] s_hues =
        {
            ("Red", 0f),
            ("Orange", 0.08f),
            ("Yellow", 0.15f),
            ("Green", 0.33f),
            ("Teal", 0.48f),
            ("Blue", 0.6f),
            ("Purple", 0.76f),
            ("Pink", 0.89f),
        };

        /// <summary>
        /// Starts a fresh undo record, but only while the menu is closed. Switching tabs inside one
        /// open menu therefore keeps adding to the same revert chain.
        /// </summary>
        private static void BeginSession()
        {
            if (IsOpen) return;
            // Dropping the old chain here means a Close that happened without a revert cannot
            // carry stale undo steps into a new session.
            s_revert = null;
            s_setCaptured = false;
            s_weaponsCaptured.Clear();
        }

        internal static void OpenForPiece(Player player, Transmog.Piece piece)
        {
            BeginSession();
            // Records the active set's looks and dyes as strings before the first change of the
            // session. The closure holds the set number read now and writes both back to it.
            if (!s_setCaptured)
            {
                s_setCaptured = true;
                int set = GearholdState.ActiveSet(player);
                string savedLooks = Transmog.ReadSetLooks(player, set);
                string savedDyes = Dye.ReadSet(player, set);
                s_revert += () =>
                {
                    Transmog.WriteSetLooks(player, set, savedLooks);
                    Dye.WriteSet(player, set, savedDyes);
                };
            }

            string current = Transmog.GetLook(player, piece);
            List<GameObject> looks = Transmog.LooksFor(player, Transmog.TypeOf(piece), null);
            // The largest look count among the five pieces, so every outfit tab gets the same grid
            // height and the panel does not jump when you switch. For example, a helmet with 14
            // looks and a chest with 22 both give ceil(24/6) = 4 rows.
            int maxLooks = 0;
            foreach (Transmog.Piece each in s_pieces)
                maxLooks = Mathf.Max(maxLooks,
                    each == piece ? looks.Count : Transmog.LooksFor(player, Transmog.TypeOf(each), null).Count);

            // The choose callback writes the look and then reopens the same piece, so the grid,
            // the card and the preview redraw with the new state. The slot's real item feeds the
            // Original cell.
            Open("LOOKS & COLORS", current, Arrange(looks), maxLooks,
                 look => { Transmog.SetLook(player, piece, look); OpenForPiece(player, piece); },
                 dye: PieceTarget(player, piece), tabsFor: piece, tabPlayer: player,
                 original: BraneNo.Patches.Equipment.ItemIn(player, SlotOf(piece)));
        }

        internal static void OpenForWeapon(Player player, ItemDrop.ItemData weapon)
        {
            BeginSession();
            s_openWeapon = weapon;
            // HashSet.Add is true only the first time, so a weapon's look, dye, glow and shine are
            // recorded once per session however often its tab is reopened.
            if (s_weaponsCaptured.Add(weapon))
            {
                string savedLook = Transmog.GetItemLook(weapon);
                string savedDye = Dye.ReadItem(weapon);
                var savedGlow = Glow.Get(weapon);
                var savedShine = Glow.GetShine(weapon);
                // On undo the weapon gets its look, glow, shine and dye back in that order, from
                // the values read before any change.
                s_revert += () =>
                {
                    Transmog.SetItemLook(player, weapon, savedLook);
                    Glow.Set(player, weapon, savedGlow);
                    Glow.SetShine(player, weapon, savedShine);
                    Dye.WriteItem(player, weapon, savedDye);
                };
            }

            string current = Transmog.GetItemLook(weapon);
            // Looks are offered by item type and skill type, so a weapon is only shown looks of
            // its own kind.
            List<GameObject> looks = Transmog.LooksFor(player, weapon.m_shared.m_itemType,
                                                        weapon.m_shared.m_skillType);
            // The title is the localized name in upper case plus " LOOK". With one weapon grid,
            // maxLooks is just that weapon's look count.
            Open(Localization.instance.Localize(weapon.m_shared.m_name).ToUpperInvariant() + " LOOK",
                 current, Arrange(looks), looks.Count,
                 look => { Transmog.SetItemLook(player, weapon, look); OpenForWeapon(player, weapon); },
                 dye: WeaponTarget(player, weapon), tabPlayer: player,
                 glowPlayer: player, glowWeapon: Glow.CanGlow(weapon) ? weapon : null,
                 shineWeapon: Glow.CanShine(weapon) ? weapon : null,
                 original: weapon);
        }

        /// <summary>The weapons tab: the weapon last open, else the first in your
        /// inventory, else an empty tab waiting for one to be carried.</summary>
        internal static void OpenWeaponsTab(Player player)
        {
            List<ItemDrop.ItemData> weapons = OwnedWeapons(player);
            // Keeps the last open weapon while it is still carried; otherwise falls back to the
            // first by name.
            ItemDrop.ItemData chosen = (s_openWeapon != null && weapons.Contains(s_openWeapon))
                ? s_openWeapon
                : (weapons.Count > 0 ? weapons[0] : null);
            if (chosen != null)
            {
                // The weapon goes into the hand before the menu opens, so the preview body already
                // holds it.
                EquipForPreview(player, chosen);
                OpenForWeapon(player, chosen);
            }
            else
            {
                // The empty tab still starts a session and clears the remembered weapon, so a
                // later weapons tab does not reach for an item that is gone.
                BeginSession();
                s_openWeapon = null;
                Open("WEAPONS", null,
                     new List<GameObject>(), 0, look => { }, tabPlayer: player);
            }
        }

        /// <summary>
        /// Does nothing unless the item is really in the inventory. The earlier hand is recorded
        /// only on the first call until RestoreHands runs, so switching between several weapons
        /// still gives back what was held originally.
        /// </summary>
        private static void EquipForPreview(Player player, ItemDrop.ItemData weapon)
        {
            if (player == null || weapon == null || !player.GetInventory().ContainsItem(weapon)) return;
            if (!s_handsTaken)
            {
                s_handsTaken = true;
                s_handBefore = Access.RightItem(player) ?? Access.LeftItem(player);
            }
            s_handShown = weapon;
            // Equipping an item that is already equipped is skipped.
            if (!weapon.m_equipped) player.EquipItem(weapon, true);
        }

        /// <summary>
        /// The fields are cleared before anything is equipped, so a second call does nothing. If
        /// the shown weapon is no longer equipped the hands are left alone. Otherwise the earlier
        /// item is equipped again if still carried, or the shown weapon is taken off.
        /// </summary>
        private static void RestoreHands()
        {
            if (!s_handsTaken) return;
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData before = s_handBefore;
            ItemDrop.ItemData shown = s_handShown;
            s_handsTaken = false;
            s_handShown = null;
            s_handBefore = null;
            if (player == null || shown == null || !shown.m_equipped) return;
            if (before != null && player.GetInventory().ContainsItem(before))
            {
                player.EquipItem(before, true);
                return;
            }
            player.UnequipItem(shown, true);
        }

        /// <summary>
        /// Every inventory item that Transmog.IsWeapon accepts, sorted by localized name ignoring
        /// case in the current culture, so the weapon strip and the default weapon keep a fixed
        /// order.
        /// </summary>
        private static List<ItemDrop.ItemData> OwnedWeapons(Player player)
        {
            var weapons = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item != null && Transmog.IsWeapon(item)) weapons.Add(item);
            weapons.Sort((a, b) => string.Compare(Localization.instance.Localize(a.m_shared.m_name),
                                                  Localization.instance.Localize(b.m_shared.m_name),
                                                  StringComparison.CurrentCultureIgnoreCase));
            return weapons;
        }

        private static GearSlot SlotOf(Transmog.Piece piece)
        {
            // Any piece not listed, the shield included, maps to the shield slot.
            switch (piece)
            {
                case Transmog.Piece.Helmet: return GearSlot.Helmet;
                case Transmog.Piece.Chest: return GearSlot.Chest;
                case Transmog.Piece.Legs: return GearSlot.Legs;
                case Transmog.Piece.Shoulder: return GearSlot.Shoulder;
                default: return GearSlot.Shield;
            }
        }

        private static float PowerOf(GameObject prefab)
        {
            // Reads the ItemDrop component's shared data; a prefab without ItemDrop would throw
            // here.
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Armour, block and total damage are simply added together. For example, armour 0,
            // block 10 and damage 35 give 45.
            return shared.m_armor + shared.m_blockPower + shared.m_damages.GetTotalDamage();
        }

        /// <summary>The looks the search lets through, by power when that sort is on.</summary>
        private static List<GameObject> Arrange(List<GameObject> looks)
        {
            // The search text is trimmed and matched as a substring of the localized name,
            // ignoring case. An empty search lets every look through.
            string filter = s_search.Trim();
            var shown = new List<GameObject>(looks.Count);
            foreach (GameObject look in looks)
            {
                string name = Localization.instance.Localize(look.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                if (filter.Length == 0 || name.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    shown.Add(look);
            }
            // Ascending power, with ties broken by localized name. Without this sort the order of
            // LooksFor is kept.
            if (s_sortByPower)
                shown = shown.OrderBy(PowerOf)
                             .ThenBy(p => Localization.instance.Localize(p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name))
                             .ToList();
            return shown;
        }

        /// <summary>Closes the menu. Without saving, every change made since it opened
        /// is undone.</summary>
        internal static void Close(bool save = false)
        {
            // The zone flash stops first. When saving, the waiting slider change is flushed so the
            // last drag is kept; otherwise it is dropped, since the revert undoes everything
            // anyway.
            ZoneFlash.Stop();
            if (save) FlushPending();
            else s_pending = null;
            // The chain is taken out and cleared before teardown, so nothing later in the close
            // can run it twice.
            Action revert = s_revert;
            s_revert = null;
            s_builtDye = null;
            s_presetsMode = false;
            TypingGuard.End();
            InventoryHider.Restore();
            // The held item is handed back while the player object is still in use, before the
            // overlay and preview go away.
            RestoreHands();
            if (s_blocker != null) s_blocker.gameObject.SetActive(false);
            CharacterPreview.End();
            // The inventory is hidden too. Tick closes the menu whenever the inventory is not
            // visible, so the two always go together.
            if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            TextureDye.ReleaseZoneData();
            // Undo runs only for a live local player. A failure is logged rather than thrown,
            // because the teardown above has already happened.
            if (!save && revert != null && Player.m_localPlayer != null)
            {
                try { revert(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Gearhold look menu: could not undo the unsaved changes: " + e.Message);
                }
            }
        }

        internal static void Tick()
        {
            // Guard, flash and the dye throttle tick even while the menu is closed, so a queued
            // change is not lost.
            TypingGuard.Tick();
            ZoneFlash.Tick();
            TickPending();
            // Hiding the inventory by any other route closes the menu without saving, so its
            // changes are undone.
            if (IsOpen && !InventoryGui.IsVisible()) Close(false);
            if (IsOpen)
            {
                CharacterPreview.Tick();
                RedrawIfZonesChanged();
            }
        }

        /// <summary>
        /// The closures capture player and piece, and Key is the piece value, so the zone selection
        /// is kept per outfit slot.
        /// </summary>
        private static DyeTarget PieceTarget(Player player, Transmog.Piece piece) => new DyeTarget
        {
            Zones = () => DyeRenderer.ZonesOf(player, piece),
            Get = () => Dye.GetZones(player, piece),
            SetAll = dye => Dye.Set(player, piece, dye),
            SetZone = (zone, count, dye) => Dye.SetZone(player, piece, zone, count, dye),
            BaseTexture = () => DyeRenderer.BaseTexture(player, piece),
            Flash = (zone, count) => ZoneFlash.Start(player, piece, null, zone, count),
            Key = piece,
        };

        /// <summary>
        /// Key is the item instance, so each weapon keeps its own zone selection.
        /// </summary>
        private static DyeTarget WeaponTarget(Player player, ItemDrop.ItemData weapon) => new DyeTarget
        {
            Zones = () => DyeRenderer.WeaponZones(weapon),
            Get = () => Dye.GetItemZones(weapon),
            SetAll = dye => Dye.SetItem(player, weapon, dye),
            SetZone = (zone, count, dye) => Dye.SetItemZone(player, weapon, zone, count, dye),
            BaseTexture = () => DyeRenderer.WeaponTexture(weapon),
            Flash = (zone, count) => ZoneFlash.Start(player, null, weapon, zone, count),
            Key = weapon,
        };

        /// <summary>Redraws the menu when the zones of what it colours have changed,
        /// checked a few times a second.</summary>
        private static void RedrawIfZonesChanged()
        {
            // Runs at most every 0.25 s, and only when a colour section exists and can be rebuilt.
            if (s_builtDye == null || s_builtReopen == null || Time.unscaledTime < s_nextZoneCheck) return;
            s_nextZoneCheck = Time.unscaledTime + 0.25f;
            // A null zone set counts as id 0. A different id, for example after another look is
            // chosen or the item is removed, rebuilds the tab; Open then stores the new id.
            int now = s_builtDye.Zones()?.Id ?? 0;
            if (now != s_builtZoneId) s_builtReopen();
        }

        /// <summary>
        /// The only layout routine. Each call clears s_content and lays out everything again from
        /// computed sizes, then sizes and scales the panel and shows it. All y values grow downward
        /// from the panel's top.
        /// </summary>
        private static void Open(string title, string current, List<GameObject> looks,
                                  int maxLooks, Action<string> choose, DyeTarget dye = null,
                                  Transmog.Piece? tabsFor = null, Player tabPlayer = null,
                                  Player glowPlayer = null, ItemDrop.ItemData glowWeapon = null,
                                  ItemDrop.ItemData shineWeapon = null,
                                  ItemDrop.ItemData original = null)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            // The overlay is built once per inventory instance and reused after that.
            if (s_gui != gui || s_blocker == null) Build(gui);

            // Destroy is deferred until the end of the frame, so the old controls stay alive
            // alongside the new ones for that frame.
            for (int k = s_content.childCount - 1; k >= 0; k--)
                UnityEngine.Object.Destroy(s_content.GetChild(k).gameObject);

            // Presets belong to the outfit's pieces; they take the place of looks and colours.
            bool presets = s_presetsMode && tabPlayer != null && tabsFor.HasValue;
            // Presets apply only to outfit tabs, so the mode is dropped on the weapons tab.
            if (!presets) s_presetsMode = false;
            // In presets mode there are no colour or effect controls, even on an outfit tab.
            if (presets) { dye = null; glowPlayer = null; glowWeapon = null; shineWeapon = null; }
            bool hasColor = dye != null;
            bool hasTabs = tabPlayer != null && !presets;
            // The weapons tab is the one tab strip case that has no piece.
            bool weaponsTab = hasTabs && !tabsFor.HasValue;
            // The weapons tab with no weapon to dress: only the strip and a hint.
            bool hasEffects = weaponsTab && dye == null;
            // Weapons are listed only on the weapons tab; elsewhere this stays null and is never
            // read.
            List<ItemDrop.ItemData> weapons = weaponsTab ? OwnedWeapons(tabPlayer) : null;
            // Cleared during the rebuild, so tabs without a colour section never trigger zone
            // redraws.
            s_builtDye = null;

            // Two extra cells come before the looks: Original and Hide.
            int cells = looks.Count + 2;
            // Presets: ceil(8 × 84 / 64) = 11 rows of grid height. Looks: ceil((maxLooks + 2) / 6)
            // rows, at least 1.
            int rows = presets ? Mathf.CeilToInt(PresetSlots * PresetRow / Cell)
                : Mathf.Max(1, Mathf.CeilToInt((maxLooks + 2) / (float)LookColumns));
            float leftInset = 40f;
            float listLeft = leftInset - Pad;
            // With these values listLeft is 20, listCentre 328, previewLeft 636, and the content
            // is 1124 wide.
            float listWidth = 616f;
            float stripWidth = listWidth - 40f;
            float listCentre = listLeft + listWidth / 2f;
            float previewLeft = listLeft + listWidth;    // the right column's left edge
            float previewRight = previewLeft + RightWidth;
            float contentWidth = previewRight;
            float tabsHeight = IconButton;    // the tab glyph's size
            // Without presets the strip starts 104 from the top, leaving room for the search bar
            // at 76.
            float stripTop = presets ? 70f : IconButton + 28f;

            // The weapons wrap onto as many rows as they need, and their band grows to
            // hold them rather than running off the panel's edge.
            float weaponsTop = stripTop + (hasTabs ? 100f : 0f);
            float weaponsBand = 0f;
            int weaponRows = 0;
            if (weaponsTab && weapons.Count > 0)
            {
                // For example, 10 weapons at 9 a row make 2 rows, and the band becomes 22 + 128 +
                // 10 = 160 high.
                weaponRows = Mathf.CeilToInt(weapons.Count / (float)Columns);
                weaponsBand = 22f + weaponRows * Cell + 10f; // a caption over the cells
            }
            // The look grid follows the weapons band, which is 0 on outfit tabs.
            float looksTop = weaponsTop + weaponsBand + TabsExtra;
            float cellsTop = looksTop + 24f;
            bool canGlow = glowPlayer != null && glowWeapon != null;
            bool canShine = glowPlayer != null && shineWeapon != null;
            float cellSize = presets ? Cell : LookCell;
            float gridHeight = rows * cellSize + 8f;
            float gridBottom = cellsTop + gridHeight;
            float sectionTop = gridBottom + 10f;
            // Provisional height of the left column: without a weapon it ends just under the hint,
            // otherwise under the card.
            float contentHeight = (hasEffects ? cellsTop + 60f : sectionTop + 72f) + Pad;

            // The right column: the body, and under it the colour section.
            float previewTop = 60f;
            // Bottom of the body preview; the colour section's height is added below it when there
            // is one.
            float rightBottom = previewTop + PreviewHeight + 10f;
            float sectionHeight = 0f;
            if (hasColor)
            {
                // A zone row is reserved when there is more than one zone or when effect tabs will
                // be drawn. A null zone set counts as one zone.
                float zoneStrip = (dye.Zones()?.Count ?? 1) > 1 || canGlow || canShine ? ZoneRow : 0f;
                float tabRows = canGlow || canShine ? TabsExtra : 0f;
                sectionHeight = 226f + zoneStrip + tabRows;
                rightBottom += sectionHeight;
            }
            float previewBottom = hasColor
                ? previewTop + PreviewHeight + 10f + sectionHeight - 1f
                : 0f;
            // The card of what is shown stretches to at least 72 below the grid, or down to the
            // bottom of the colour box, so both columns end level.
            float boardBottom = Mathf.Max(sectionTop + 72f, previewBottom);
            float boardMid = (sectionTop + boardBottom) / 2f;
            float boardHeight = boardBottom - sectionTop;
            rightBottom += 56f;
            // A worked outfit tab with 22 looks and one zone: the left side needs 738, the right
            // 510 + 226 + 56 = 792, and the card 735 + 20 = 755. MinHeight 880 wins.
            contentHeight = Mathf.Max(new[]
            {
                contentHeight,
                rightBottom,
                MinHeight,
                hasEffects ? 0f : boardBottom + Pad
            });
            s_menu.sizeDelta = new Vector2(contentWidth, contentHeight);

            // BACK closes without saving, so every change of the session is undone.
            AddButton(gui, "< BACK", 70f, ColorRow, 100f, false, () => Close());
            UiKit.Place(UiKit.Text(s_content, gui.m_craftingStationName, presets ? "LOOK PRESETS" : title, 22f, UiKit.Gold,
                       TextAlignmentOptions.Center).rectTransform, contentWidth / 2f, ColorRow,
                   contentWidth - 300f, ColorHeader);

            // The sections are boxed in with the crafting tab's own border: the tab strip,
            // the body, the colours, the weapons, the looks and the card of what is shown.
            float right = previewLeft + 244f; // the centre of the right column
            // Frames are drawn only outside presets mode, since the preset rows draw their own
            // shaded bands.
            if (!presets)
            {
                AddRule(gui, contentWidth / 2f, 58f, contentWidth - 40f);
                if (hasTabs) AddBox(gui, listCentre, stripTop + 46f, stripWidth + 12f, 92f);
                AddBox(gui, right, previewTop + 220f, 476f, 446f);
                if (hasColor)
                    AddBox(gui, right, previewTop + PreviewHeight + 10f + sectionHeight / 2f, 476f, sectionHeight - 2f);
                if (!hasEffects)
                {
                    if (weaponsTab && weapons.Count > 0)
                    {
                        float bandTop = weaponsTop - 6f;
                        float bandBottom = weaponsTop + 22f + weaponRows * Cell + 4f;
                        AddBox(gui, listCentre, (bandTop + bandBottom) / 2f, stripWidth + 12f, bandBottom - bandTop);
                    }
                    float gridTop = looksTop - 18f;
                    AddBox(gui, listCentre, (gridTop + gridBottom) / 2f, stripWidth + 12f, gridBottom - gridTop);
                    AddBox(gui, listCentre, boardMid, stripWidth + 12f, boardHeight);
                }
            }

            // The live body sits in the right column, centred in its frame.
            CharacterPreview.CreateView(s_content, right, previewTop + 220f, 448f, PreviewHeight);

            // SAVE sits in the bottom-right corner and closes keeping all changes.
            AddButton(gui, "SAVE", previewRight - Pad - 100f, contentHeight - Pad - 18f, 200f, false, () => Close(save: true));

            // The icon strip: one tab a piece of the outfit, the last for weapons.
            Action redraw = null;
            if (hasTabs)
            {
                // The icon names passed to UiKit.PieceIcon. Indices 0 to 4 match s_pieces, and the
                // sixth is the weapons tab.
                string[] glyph = { "helm", "brustpanzer", "legs", "cape", "schild", "waffe" };
                for (int i = 0; i < glyph.Length; i++)
                {
                    int index = i;
                    // The current tab is drawn selected, and AddIconButton makes a selected button
                    // unclickable.
                    bool selected = i < s_pieces.Length
                        ? !weaponsTab && s_pieces[i] == tabsFor.Value
                        : weaponsTab;
                    // The strip is split into six equal slots: 576 / 6 = 96, so the first glyph is
                    // centred at 40 + 48 = 88.
                    float cell = leftInset + (i + 0.5f) * (stripWidth / glyph.Length);
                    float stripMid = stripTop + 8f + tabsHeight / 2f;
                    AddIconButton(gui, UiKit.PieceIcon(glyph[i]), cell, stripMid, tabsHeight, selected,
                                   () => {
                                       // Any tab click leaves presets mode before opening the tab.
                                       s_presetsMode = false;
                                       if (index < s_pieces.Length) OpenForPiece(tabPlayer, s_pieces[index]);
                                       else OpenWeaponsTab(tabPlayer); });
                }

                // Reopens exactly the current tab. Search, sort and the colour tabs use it, and it
                // becomes the zone redraw action. It stays null when there are no tabs.
                redraw = tabsFor.HasValue ? () => OpenForPiece(tabPlayer, tabsFor.Value)
                                           : () => OpenWeaponsTab(tabPlayer);
            }

            // The presets toggle exists only on outfit tabs.
            if (tabPlayer != null && tabsFor.HasValue)
            {
                Player presetPlayer = tabPlayer; Transmog.Piece presetPiece = tabsFor.Value;
                // Flips the mode relative to what this build showed, then reopens the same piece.
                AddButton(gui, presets ? "LOOKS" : "PRESETS", contentWidth - Pad - 55f, ColorRow, 110f, false,
                          () => { s_presetsMode = !presets; OpenForPiece(presetPlayer, presetPiece); });
            }

            // The search field and the sort button share the band above the tab strip.
            if (!presets && !hasEffects && redraw != null)
            {
                // The field is 378 wide, starting at the strip's left edge; the sort button fills
                // the remaining 190 to its right.
                float barWidth = stripWidth - 198f;
                float fieldLeft = leftInset + barWidth / 2f;
                // On commit the search text is stored trimmed, with null taken as empty, and the
                // tab is redrawn, which runs Arrange again.
                AddNameField(gui, fieldLeft, IconButton, barWidth, 28f, s_search,
                             editable: true, placeholder: "Search",
                             commit: v => { s_search = (v ?? "").Trim(); redraw(); });
                // Toggling the sort also redraws the current tab through the same action.
                AddButton(gui, s_sortByPower ? "SORT: POWER" : "SORT: NAME",
                          leftInset + stripWidth - 95f, IconButton, 190f, false,
                          () => { s_sortByPower = !s_sortByPower; redraw(); });
            }

            // The weapons in your inventory, under a caption; the open one is marked.
            if (weaponsTab)
            {
                // The caption's font comes from the recipe description when the inventory has one,
                // else from the station name.
                UiKit.Place(UiKit.Text(s_content, gui.m_recipeDecription != null ? gui.m_recipeDecription : gui.m_craftingStationName,
                     weapons.Count > 0 ? "YOUR WEAPONS" : "No weapons in your inventory.",
                     TabsExtra, UiKit.Gold, TextAlignmentOptions.Center)
                    .rectTransform, listCentre, weaponsTop + 8f, stripWidth, 22f);
                for (int i = 0; i < weapons.Count; i++)
                {
                    ItemDrop.ItemData weapon = weapons[i];
                    // Column and row come from i: i = 10 gives column 1 and row 1, so x = 40 + 32
                    // + 64 = 136 and y is one 64 pitch below the first row.
                    float x = leftInset + 32f + (i % Columns) * Cell;
                    float y = weaponsTop + 22f + 32f + (i / Columns) * Cell;
                    AddCell(gui, weapon.GetIcon(), weapon.m_shared.m_name, x, y,
                             weapon == s_openWeapon, () => {
                                 // Clicking a weapon puts it in hand for the preview and opens its
                                 // look tab.
                                 EquipForPreview(tabPlayer, weapon);
                                 OpenForWeapon(tabPlayer, weapon);
                             });
                }
            }

            if (presets)
            {
                // Preset rows start just above where the look cells would be, across the left
                // column less 40.
                BuildPresets(gui, tabPlayer, tabsFor.Value, Pad, cellsTop - 10f, previewLeft - 40f);
            }
            else if (!hasEffects)
            {
                // The count shows how many looks pass the search, not the total on offer.
                UiKit.Place(UiKit.Text(s_content, gui.m_craftingStationName, "LOOKS  (" + looks.Count + ")",
                     17f, UiKit.Gold, TextAlignmentOptions.Center)
                    .rectTransform, listCentre, looksTop - 4f, stripWidth, 24f);
            }

            // The look grid: Original first, then Hide, then the looks on offer.
            for (int i = 0; !presets && !hasEffects && i < cells; i++)
            {
                // Column 0 sits at listCentre − 288 + 48; six columns of 96 span 576, centred on
                // the list.
                float x = listCentre - 288f + 48f + (i % LookColumns) * LookRow;
                float y = cellsTop + 4f + 48f + (i / LookColumns) * LookRow;
                if (i == 0)
                {
                    // Original is selected while no look is set. On outfit tabs ResetColours gets
                    // no weapon, so only the dye is cleared; on the weapons tab the glow and shine
                    // go too. choose(null) then clears the look and reopens.
                    AddCell(gui, original?.GetIcon(), original?.m_shared.m_name ?? "Original", x, y,
                             current == null,
                             () => { ResetColours(dye, tabPlayer, tabsFor.HasValue ? null : original); choose(null); },
                             true, LookCell);
                    // Once another look is worn the same cell reads Reset, since clicking it goes
                    // back to the original.
                    AddCaption(gui, current == null ? "Original" : "Reset", x, y);
                }
                else if (i == 1)
                {
                    // Hide is stored as the look "-". A null icon without noSlash makes AddCell
                    // draw the red slash.
                    AddCell(gui, null, "Hide", x, y, current == Transmog.Hidden, () => choose(Transmog.Hidden), false, LookCell);
                    AddCaption(gui, "Hide", x, y);
                }
                else
                {
                    // Looks start at cell 2 because of the two fixed cells.
                    GameObject prefab = looks[i - 2];
                    ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
                    AddCell(gui, data.GetIcon(), data.m_shared.m_name, x, y,
                             prefab.name == current, () => choose(prefab.name), false, LookCell);
                }
            }

            // A card with what the body is showing now for this piece.
            if (!presets && !hasEffects)
            {
                // Starts from the slot's real item. "-" shows as Hidden; a look name that resolves
                // to a prefab shows that prefab; an unknown name leaves the real item.
                ItemDrop.ItemData before = original;
                string beforeName = original != null
                    ? Localization.instance.Localize(original.m_shared.m_name) : "Nothing worn";
                if (current == Transmog.Hidden)
                { before = null; beforeName = "Hidden"; }
                else if (current != null && ObjectDB.instance != null
                         && ObjectDB.instance.GetItemPrefab(current) != null)
                {
                    before = ObjectDB.instance.GetItemPrefab(current).GetComponent<ItemDrop>().m_itemData;
                    beforeName = Localization.instance.Localize(before.m_shared.m_name);
                }

                float nowMid = boardMid;
                // The icon is at most 96 and shrinks with the card: a card 89 high gives 89 − 36 =
                // 53.
                float nowIcon = Mathf.Min(boardHeight - 36f, 96f);
                UiKit.Place(UiKit.Text(s_content, gui.m_recipeDecription != null ? gui.m_recipeDecription : gui.m_craftingStationName, "SHOWN NOW",
                     TabsExtra, UiKit.Gold, TextAlignmentOptions.Center)
                    .rectTransform, listCentre, sectionTop + 18f, stripWidth, Pad);
                if (before != null && before.GetIcon() != null)
                {
                    RectTransform height = UiKit.Rect("CardIcon", s_content);
                    // The icon sits at the card's left edge, a little below its middle.
                    UiKit.Place(height, leftInset + 24f + nowIcon / 2f, nowMid + 12f, nowIcon, nowIcon);
                    Image icon = height.gameObject.AddComponent<Image>();
                    icon.sprite = before.GetIcon();
                    icon.preserveAspect = true;
                    icon.raycastTarget = false;
                }

                // The text width leaves room for an icon-sized margin on both sides, so the
                // centred name never runs under the icon.
                UiKit.Place(UiKit.Text(s_content, gui.m_craftingStationName, beforeName, 26f, UiKit.Gold, TextAlignmentOptions.Center)
                    .rectTransform, listCentre, nowMid + 12f, stripWidth - 2f * (nowIcon + 40f), ColorRow);
            }

            // With no weapon there is nothing to dress, so say how to change that
            // instead of leaving the area under the strip empty.
            if (hasEffects)
            {
                UiKit.Place(UiKit.Text(s_content, gui.m_recipeDecription != null ? gui.m_recipeDecription : gui.m_craftingStationName,
                     "Carry a weapon to change its look and colour.",
                     TabsExtra, UiKit.Dim, TextAlignmentOptions.Center)
                    .rectTransform, listCentre, cellsTop + Pad, stripWidth, 28f);
            }

            // The colour section starts right under the preview, at 60 + 440 + 10 = 510.
            float colorTop = previewTop + PreviewHeight + 10f;
            if (hasColor)
            {
                // A weapon keeps its dye, its glow and its shine on tabs of their own.
                bool tabs = (canGlow || canShine) && redraw != null;
                // A stored glow or shine tab falls back to colour when this weapon lacks that
                // effect.
                int show = s_colourTab == 1 && !canGlow ? 0
                         : s_colourTab == 2 && !canShine ? 0 : s_colourTab;
                // Without tabs the plain dye is always shown; otherwise the chosen effect is
                // wrapped as a dye target.
                DyeTarget target = !tabs || show == 0 ? dye
                                 : show == 1 ? EffectTarget(glowPlayer, glowWeapon, false)
                                             : EffectTarget(glowPlayer, shineWeapon, true);
                if (tabs)
                {
                    var tabList = new List<(string Name, int Id)> { ("COLOR", 0) };
                    if (canGlow) tabList.Add(("GLOW", 1));
                    if (canShine) tabList.Add(("SHINE", 2));
                    float buttonWidth = 112f; float gap = 8f;
                    // The centre of the first button, so the row is centred on the right column.
                    // With three tabs the row is 352 wide, and with right = 880 the first centre
                    // is 880 − 176 + 56 = 760.
                    float tabLeft = right - (tabList.Count * buttonWidth + (tabList.Count - 1) * gap) / 2f + buttonWidth / 2f;
                    for (int i = 0; i < tabList.Count; i++)
                    {
                        int id = tabList[i].Id;
                        AddButton(gui, tabList[i].Name, tabLeft + i * (buttonWidth + gap), colorTop + 19f, buttonWidth,
                                   show == id, () => { s_colourTab = id; redraw(); });
                    }
                }
                AddColorSection(gui, target, previewLeft, RightWidth, colorTop,
                                // Colors alone has no tabs: its section carries its own title.
                                title: !tabs);
                // Records what was actually drawn (the dye or the effect), its zone id, and how to
                // rebuild it. When there is no tab redraw, the fallback reopens the weapon for
                // glowPlayer or the local player.
                s_builtDye = target;
                s_builtZoneId = target.Zones()?.Id ?? 0;
                s_builtReopen = redraw ?? (() => OpenForWeapon(glowPlayer ?? Player.m_localPlayer, glowWeapon ?? s_openWeapon));
            }

            // The menu is scaled to fit the play area with a margin, never grown beyond
            // its own size; only a small window shrinks it.
            Rect panel = s_blocker.rect;
            // The scale is capped at 1 and floored at 0.4. For example, a 1000 × 800 area gives
            // min(960/1124, 720/880) ≈ 0.82.
            float fit = Mathf.Min(1f, Mathf.Min((panel.width - 40f) / contentWidth,
                                                (panel.height - 40f) / contentHeight));
            s_menu.localScale = Vector3.one * Mathf.Max(0.4f, fit);
            s_menu.anchoredPosition = Vector2.zero;
            // Moved to the last sibling so the overlay draws above everything else under the same
            // parent.
            s_blocker.SetAsLastSibling();
            InventoryHider.Hide(s_blocker);
            s_blocker.gameObject.SetActive(true);
            CharacterPreview.Begin();
        }

        /// <summary>One row per saved outfit: its name, its looks, and LOAD, SAVE and X.</summary>
        private static void BuildPresets(InventoryGui gui, Player player, Transmog.Piece piece,
                                          float left, float top, float width)
        {
            // A hint line above the rows, centred across the list width.
            UiKit.Place(UiKit.Text(s_content, gui.m_recipeDecription != null ? gui.m_recipeDecription : gui.m_craftingStationName,
                 "Click a name to rename it. LOAD puts a preset on, SAVE stores what you wear now.",
                 15f, UiKit.Dim, TextAlignmentOptions.Center)
                .rectTransform, left + width / 2f, top - 18f, width, 22f);
            // Buttons are placed from the right edge: LOAD centred at actionRight − 210, SAVE at
            // actionRight − 102, X at actionRight − 22.
            float actionRight = left + width - 14f;
            for (int i = 0; i < PresetSlots; i++)
            {
                int index = i;
                float y = top + 42f + i * PresetRow;
                // An empty slot gets lighter shading, an empty name that cannot be edited, a
                // disabled LOAD and no X.
                bool have = LookPresets.Has(player, index);

                RectTransform band = UiKit.Rect("PresetBand", s_content);
                UiKit.Place(band, left + width / 2f, y, width, PresetRow - 8f);
                Image shade = band.gameObject.AddComponent<Image>();
                shade.color = new Color(0f, 0f, 0f, have ? 0.30f : 0.16f);
                shade.raycastTarget = false;
                AddNameField(gui, left + TabsExtra + 130f, y - 22f, 260f, ColorHeader,
                              LookPresets.NameOf(player, index), have,
                              v => LookPresets.SetName(player, index, v));

                // One look per outfit piece, in s_pieces order. "-" means hidden and null leaves
                // the well empty.
                string[] looks = LookPresets.LooksOf(player, index, s_pieces);
                for (int p = 0; p < s_pieces.Length; p++)
                {
                    float wellX = left + TabsExtra + 22f + p * 50f; float wellY = y + TabsExtra;
                    RectTransform well = UiKit.Rect("PresetLook", s_content);
                    UiKit.Place(well, wellX, wellY, 46f, 46f);
                    Image wellImage = well.gameObject.AddComponent<Image>();
                    wellImage.color = new Color(0f, 0f, 0f, have ? 0.4f : 0.18f);
                    wellImage.raycastTarget = false;
                    // Empty wells are still drawn for empty slots, so every row keeps the same
                    // shape.
                    if (!have) continue;
                    if (looks[p] == Transmog.Hidden)
                        UiKit.Place(UiKit.Text(s_content, gui.m_craftingStationName, "–", 22f, UiKit.Dim, TextAlignmentOptions.Center)
                            .rectTransform, wellX, wellY, 46f, 46f);
                    else if (looks[p] != null)
                    {
                        // A look name with no prefab in the object database leaves its well empty.
                        GameObject prefab = ObjectDB.instance != null
                            ? ObjectDB.instance.GetItemPrefab(looks[p]) : null;
                        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                        if (drop != null)
                        {
                            RectTransform icon = UiKit.Rect("PresetIcon", s_content);
                            UiKit.Place(icon, wellX, wellY, SwatchRow, SwatchRow);
                            Image iconImage = icon.gameObject.AddComponent<Image>();
                            iconImage.sprite = drop.m_itemData.GetIcon();
                            iconImage.preserveAspect = true; iconImage.raycastTarget = false;
                        }
                    }
                }

                if (have && LookPresets.HasColors(player, index))
                    UiKit.Place(UiKit.Text(s_content, gui.m_recipeDecription != null ? gui.m_recipeDecription : gui.m_craftingStationName,
                         "+ colours", 13f, UiKit.Dim, TextAlignmentOptions.Left)
                        .rectTransform, left + TabsExtra + 22f + 250f + 40f, y + TabsExtra, 120f, 18f);

                // LOAD, SAVE and X each end by reopening the piece, so the rows redraw with the
                // stored state.
                AddButton(gui, "LOAD", actionRight - SwatchRow - 8f - 100f - 8f - 50f, y, 100f, !have,
                          () => { LookPresets.Apply(player, index); OpenForPiece(player, piece); });
                AddButton(gui, "SAVE", actionRight - SwatchRow - 8f - 50f, y, 100f, false,
                          () => { LookPresets.Save(player, index); OpenForPiece(player, piece); });
                if (have) AddButton(gui, "X", actionRight - 22f, y, SwatchRow, false,
                          () => { LookPresets.Clear(player, index); OpenForPiece(player, piece); });
            }
        }

        /// <summary>A small text field: a styled well with the menu's own lettering,
        /// committed on Enter or on leaving it. Not editable, it is only a label.</summary>
        private static void AddNameField(InventoryGui gui, float x, float y, float width, float height,
                                          string value, bool editable,
                                          Action<string> commit, string placeholder = null)
        {
            // A shaded well with a clipped label. Only when editable does it get a TMP_InputField
            // that reports to commit.
            RectTransform well = UiKit.Rect("PresetName", s_content);
            UiKit.Place(well, x, y, width, height);
            Image image = well.gameObject.AddComponent<Image>();
            UiKit.StyleField(image, editable);

            RectTransform viewport = UiKit.Rect("Viewport", well);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(6f, 0f);
            viewport.offsetMax = new Vector2(-6f, 0f);
            // The viewport is inset 6 on each side and clips text that is too long.
            viewport.gameObject.AddComponent<RectMask2D>();
            TMP_Text label = UiKit.Text(viewport, gui.m_craftingStationName, value, 15f,
                                   editable ? UiKit.Gold : UiKit.Dim, TextAlignmentOptions.Left);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero;
            TMP_Text hint = null;
            if (placeholder != null)
            {
                hint = UiKit.Text(viewport, gui.m_craftingStationName, placeholder, 15f, UiKit.Dim, TextAlignmentOptions.Left);
                hint.rectTransform.anchorMin = Vector2.zero;
                hint.rectTransform.anchorMax = Vector2.one;
                hint.rectTransform.offsetMin = hint.rectTransform.offsetMax = Vector2.zero;
                // The placeholder shows only while the value is empty.
                hint.raycastTarget = false; hint.gameObject.SetActive(string.IsNullOrEmpty(value));
            }

            // A non-editable field stays a dim label with no input.
            if (!editable) return;
            // Inactive while the input field is added, so it is wired before it wakes.
            well.gameObject.SetActive(false);
            TMP_InputField field = well.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = viewport;
            field.textComponent = label;
            field.targetGraphic = image;
            field.lineType = TMP_InputField.LineType.SingleLine;
            // Single line, at most 18 characters, no rich text.
            field.characterLimit = 18;
            field.richText = false;
            field.text = value;
            // Begin on select, and End on deselect and on end edit; Close also calls End so an
            // open field cannot leave the guard active.
            field.onSelect.AddListener(_ => TypingGuard.Begin());
            field.onDeselect.AddListener(_ => TypingGuard.End());
            // TMP raises end edit on Enter or on losing focus, and commit receives the raw text.
            field.onEndEdit.AddListener(v => { TypingGuard.End(); commit(v); });
            if (hint != null) field.onValueChanged.AddListener(v => hint.gameObject.SetActive(string.IsNullOrEmpty(v)));
            well.gameObject.SetActive(true);
        }

        // ------------------------------------------------------------------ picker

        /// <summary>What a tab is called, taken off the piece it names.</summary>
        private static string PieceLabel(Transmog.Piece piece)
        {
            // Helmet reads HEAD and Shoulder reads CAPE; any other piece uses its enum name in
            // upper case, such as CHEST.
            switch (piece)
            {
                case Transmog.Piece.Helmet: return "HEAD";
                case Transmog.Piece.Shoulder: return "CAPE";
                default: return piece.ToString().ToUpperInvariant();
            }
        }

        /// <summary>One colour picker: zone chips when the item has several, a strip of
        /// swatches, hue, saturation and brightness sliders, a preview, a hex entry and
        /// a RESET.</summary>
        private static void AddColorSection(InventoryGui gui, DyeTarget target, float ox,
                                             float columnWidth, float top, bool title = true)
        {
            // Centred in the column, 40 narrower than it: 448 for the right column.
            float centre = ox + columnWidth / 2f;
            float width = columnWidth - 40f;
            if (title)
                UiKit.Place(UiKit.Text(s_content, gui.m_craftingStationName, "COLOR", 18f, UiKit.Gold, TextAlignmentOptions.Center)
                    .rectTransform, centre, top + 18f, width, 24f);
            // Titled, the header is 30 high. Untitled, a 46 row is left so the effect tabs drawn
            // by Open sit above the zone chips.
            float head = title ? ColorHeader : ZoneRow;
            var zones = target.Zones();
            int zoneCount = zones != null ? zones.Count : 1;
            // Moving to another target, or to one with fewer zones than the remembered index, goes
            // back to ALL.
            if (!Equals(s_zoneKey, target.Key) || s_zone >= zoneCount) { s_zone = -1; s_zoneKey = target.Key; }
            bool zoned = zoneCount > 1;
            // Swatches start below the header, and below the chip row when there is one.
            float cellsTop = top + head + (zoned ? ZoneRow : 0f);

            Image[] chipCentres = new Image[zoneCount];
            // Index 0 is ALL and index n is zone n − 1, so there is one more button than zones.
            Button[] chipButtons = new Button[zoneCount + 1];
            var sliders = new Slider[3];
            Image preview = null;
            TMP_InputField hexInput = null;

            // Brings every control of the section back in line with what is worn.
            Action<bool> refreshPicker = moveSliders =>
            {
                // moveSliders is false during a drag, so the slider being held is not pushed back.
                DyeValue[] current = target.Get();
                // ALL shows the first value; a zone index beyond the stored values is clamped to
                // the last one.
                DyeValue shown = s_zone >= 0
                    ? current[Mathf.Min(s_zone, current.Length - 1)] : current[0];
                // An explicit target colour is shown as is. Otherwise the dye shifts the selected
                // zone's chip, the only zone's chip, or the dominant colour of the base texture.
                Color colour = shown.IsTarget ? shown.TargetColor
                    : zones != null && s_zone >= 0 && s_zone < zones.Count
                        ? TextureDye.ShiftColor(zones.Chips[s_zone], shown)
                    : zones != null && zones.Count == 1
                        ? TextureDye.ShiftColor(zones.Chips[0], shown)
                    : ShiftedChip(target.BaseTexture(), shown);
                Color.RGBToHSV(colour, out float h, out float s, out float v);
                // Grey gives hue 0, which would throw the hue slider back to red; the last hue set
                // on the sliders is kept instead.
                if (s < 0.02f && s_lastHue >= 0f) h = s_lastHue;
                if (moveSliders)
                {
                    sliders[0].SetValueWithoutNotify(h * 360f);
                    sliders[1].SetValueWithoutNotify(s * 100f);
                    sliders[2].SetValueWithoutNotify(v * 100f);
                }
                if (preview != null) preview.color = colour;
                // The hex is not overwritten while it has focus, so typing is not interrupted.
                if (hexInput != null && !hexInput.isFocused) hexInput.SetTextWithoutNotify("#" + ColorUtility.ToHtmlStringRGB(colour));
                if (zoned)
                {
                    var all = target.Get();
                    for (int z = 0; z < zoneCount; z++)
                        chipCentres[z].color = TextureDye.ShiftColor(zones.Chips[z],
                            all.Length == 1 ? all[0] : (z < all.Length ? all[z] : default(DyeValue)));
                    // Disables chip n when n − 1 equals s_zone, so ALL (n = 0) is disabled while
                    // s_zone is −1.
                    for (int n = 0; n <= zoneCount; n++) chipButtons[n].interactable = n - 1 != s_zone;
                }
            };

            Action<DyeValue> applyPick = d =>
            {
                // Flushing first stops an older queued slider change from landing after this pick
                // and overwriting it.
                FlushPending();
                ApplyDye(target, d, zoned, zoneCount);
                refreshPicker(true);
            };

            // A slider move shows at once on the preview and the hex, and reaches the
            // item through the throttle.
            Action sliderChanged = () =>
            {
                // Slider ranges are 0–360 and 0–100, scaled here to the 0–1 HSV that
                // Color.HSVToRGB takes.
                float hue = sliders[0].value / 360f;
                float sat = sliders[1].value / 100f;
                float bright = sliders[2].value / 100f;
                s_lastHue = hue;
                DyeValue picked = DyeValue.Target(Color.HSVToRGB(hue, sat, bright));
                // The item gets the colour through the throttle; the preview and hex below change
                // at once.
                QueueDye(() => { ApplyDye(target, picked, zoned, zoneCount); refreshPicker(false); });
                if (preview != null) preview.color = Color.HSVToRGB(hue, sat, bright);
                if (hexInput != null) hexInput.SetTextWithoutNotify("#" + ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(hue, sat, bright)));
            };

            // ALL, then a chip per zone whose centre shows that zone's colour now.
            if (zoned)
            {
                float chip = ColorRow;
                float chipGap = 12f;
                // For three zones the row is 4 × 34 + 3 × 12 = 172 wide, so ALL is centred at
                // centre − 86 + 17.
                float rowWidth = (zoneCount + 1) * chip + zoneCount * chipGap;
                float firstX = centre - rowWidth / 2f + chip / 2f;
                float chipY = top + head + 23f - 4f;
                Action selectAll = () =>
                {
                    FlushPending(); s_zone = -1; refreshPicker(true);
                    // ALL flashes every zone, passed as zone −1.
                    target.Flash(-1, zoneCount);
                };
                chipButtons[0] = AddChip(gui, "ALL", firstX, chipY, chip, null, out _, selectAll);
                for (int i = 0; i < zoneCount; i++)
                {
                    int zone = i;
                    float x = firstX + (zone + 1) * (chip + chipGap);
                    chipButtons[zone + 1] = AddChip(gui, "Zone " + (zone + 1), x, chipY, chip, zones.Chips[zone], out chipCentres[zone],
                        () => { FlushPending(); s_zone = zone; refreshPicker(true); target.Flash(zone, zoneCount); });
                }
            }

            // Eight hues plus black, white and grey make 11 slots: 448 / 11 ≈ 40.7 each, and each
            // swatch is min(34.7, 34) = 34.
            int slotCount = s_hues.Length + 3;
            float slot = width / slotCount;
            float swatch = Mathf.Min(slot - 6f, ColorRow);
            float swatchY = cellsTop + 22f;
            for (int i = 0; i < slotCount; i++)
            {
                float x = ox + Pad + slot / 2f + i * slot;
                Color chosen; string name;
                if (i < s_hues.Length)
                {
                    // Every hue swatch uses the same saturation 0.75 and value 0.85, so the
                    // palette is even.
                    chosen = Color.HSVToRGB(s_hues[i].Hue, 0.75f, 0.85f); name = s_hues[i].Name;
                }
                else if (i == s_hues.Length)
                { chosen = new Color(0.08f, 0.08f, 0.08f); name = "Black"; }
                else if (i == s_hues.Length + 1)
                { chosen = new Color(0.92f, 0.92f, 0.9f); name = "White"; }
                else
                { chosen = new Color(0.5f, 0.5f, 0.5f); name = "Grey"; }
                AddSwatch(x, swatchY, swatch, chosen, name, () =>
                {
                    // A palette pick forgets the remembered hue, so a grey swatch does not show an
                    // old hue on the slider.
                    s_lastHue = -1f;
                    applyPick(DyeValue.Target(chosen));
                });
            }

            string[] names = { "Hue", "Saturation", "Brightness" };
            float[] maxima = { 360f, 100f, 100f };
            float rowsTop = cellsTop + SwatchRow;
            for (int i = 0; i < 3; i++)
            {
                // Three rows at a 34 pitch, starting 17 below the swatches.
                float y = rowsTop + 17f + ColorRow * i;
                UiKit.Place(UiKit.Text(s_content, gui.m_recipeDecription, names[i], 16f, UiKit.Parchment, TextAlignmentOptions.Left)
                    .rectTransform, ox + Pad + ListTop, y, 120f, 24f);
                // The slider fills the width right of the 120 caption area, less 10.
                sliders[i] = AddPickerSlider(ox + Pad + 120f + (width - 120f) / 2f, y,
                                             width - 130f, maxima[i], i == 0, sliderChanged);
            }

            // The preview, hex field and RESET share one footer row, 122 below the swatches.
            float footerY = rowsTop + 102f + Pad;
            RectTransform previewRect = UiKit.Rect("ColorPreview", s_content);
            UiKit.Place(previewRect, ox + Pad + 22f, footerY, ColorRow, 26f);
            preview = previewRect.gameObject.AddComponent<Image>();
            preview.raycastTarget = false;
            Outline rim = previewRect.gameObject.AddComponent<Outline>();
            rim.effectColor = new Color(0f, 0f, 0f, 0.9f);
            rim.effectDistance = new Vector2(1.5f, -1.5f);

            hexInput = AddHexField(gui, ox + Pad + 118f, footerY, 140f, 26f,
                                     commit: value =>
                {
                    // Text that does not parse puts the field back to the worn colour.
                    if (TryParseHex(value, out var color)) { s_lastHue = -1f; applyPick(DyeValue.Target(color)); }
                    else refreshPicker(true);
                });
            AddButton(gui, "RESET", ox + columnWidth - Pad - 60f, footerY, 120f, false,
                      () =>
            {
                        FlushPending();
                        // With zones and ALL selected the whole item is cleared; otherwise
                        // ApplyDye clears the selected zone, or the whole item when there are no
                        // zones.
                        if (zoned && s_zone < 0) target.SetAll(default);
                        else ApplyDye(target, default, zoned, zoneCount);
                        refreshPicker(true);
            });

            // The first sync sets sliders, preview, hex and chips from what is worn.
            refreshPicker(true);
        }

        /// <summary>The colour a dye gives the item's dominant colour, for an item with
        /// no zones of its own.</summary>
        private static Color ShiftedChip(Texture source, DyeValue dye)
        {
            // When there is no texture a fixed HSV of (0, 0.5, 0.5) is used as the colour to
            // shift.
            Vector3 dominant = source != null ? TextureDye.Dominant(source) : new Vector3(0f, 0.5f, 0.5f);
            return TextureDye.ShiftColor(Color.HSVToRGB(dominant.x, dominant.y, dominant.z), dye);
        }

        /// <summary>Applies a colour to the chosen zone, or to the whole item when no
        /// zone is chosen.</summary>
        private static void ApplyDye(DyeTarget target, DyeValue d, bool zoned, int zoneCount)
        {
            // Any running zone flash stops before the colour is written.
            ZoneFlash.Stop();
            // A single-zone item always takes SetAll, even if a zone index was left over.
            if (s_zone >= 0 && zoned) target.SetZone(s_zone, zoneCount, d);
            else target.SetAll(d);
        }

        /// <summary>Applies the waiting change now.</summary>
        private static void FlushPending()
        {
            // The slot is cleared before the action runs, so each queued change runs only once.
            Action done = s_pending;
            s_pending = null;
            if (done != null) { s_lastApplied = Time.unscaledTime; done(); }
        }

        /// <summary>Sends a change that has waited out the throttle. Ticked each frame.</summary>
        private static void TickPending()
        {
            // The wait counts from the last flush, not from the queueing, so a drag that starts
            // long after the last change goes through on the next tick.
            if (s_pending == null || Time.unscaledTime - s_lastApplied < 0.2f) return;
            FlushPending();
        }

        /// <summary>A colour typed by hand, with or without its leading #.</summary>
        private static bool TryParseHex(string text, out Color color)
        {
            // Fails to white on blank text. Adding "#" lets "ff8800" and "#ff8800" both reach
            // ColorUtility.TryParseHtmlString.
            color = Color.white; if (string.IsNullOrWhiteSpace(text)) return false;
            string hex = text.Trim();
            if (!hex.StartsWith("#")) hex = "#" + hex;
            return ColorUtility.TryParseHtmlString(hex, out color);
        }

        /// <summary>A picker slider on a dark track, or on a hue strip for the hue, with
        /// a gold handle.</summary>
        private static Slider AddPickerSlider(float x, float y, float width, float max, bool rainbow, Action changed)
        {
            // A stock Unity UI slider restyled by the names of its child images: Background, Fill
            // and Handle.
            GameObject bar = DefaultControls.CreateSlider(new DefaultControls.Resources());
            bar.name = "PickerSlider";
            RectTransform rect = (RectTransform)bar.transform;
            rect.SetParent(s_content, false);
            UiKit.Place(rect, x, y, width, 18f);
            foreach (Image image in bar.GetComponentsInChildren<Image>(true))
            {
                switch (image.gameObject.name)
                {
                    case "Background":
                        image.color = new Color(0f, 0f, 0f, 0.55f);
                        if (!rainbow) break;
                        // The hue strip is built once: 256 pixels across the wheel at saturation
                        // 0.85 and value 0.9, reused by every rebuild.
                        if (s_hueTexture == null)
                        {
                            s_hueTexture = new Texture2D(256, 1, TextureFormat.RGBA32, false);
                            s_hueTexture.wrapMode = TextureWrapMode.Clamp;
                            for (int i = 0; i < 256; i++)
                                s_hueTexture.SetPixel(i, 0,
                                    Color.HSVToRGB(i / 255f, 0.85f, 0.9f));
                            s_hueTexture.Apply();
                        }
                        if (s_hueSprite == null)
                            s_hueSprite = Sprite.Create(s_hueTexture, new Rect(0, 0, 256, 1),
                                                        new Vector2(0.5f, 0.5f));
                        image.sprite = s_hueSprite;
                        image.type = Image.Type.Simple;
                        image.color = Color.white;
                        break;
                    case "Fill":
                        // On the hue slider the fill is transparent so it does not cover the
                        // strip.
                        image.color = rainbow ? new Color(0f, 0f, 0f, 0f) : new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.55f);
                        break;
                    case "Handle":
                        image.color = UiKit.Gold;
                        break;
                }
            }
            Slider slider = bar.GetComponent<Slider>();
            slider.minValue = 0f;
            slider.maxValue = max;
            slider.wholeNumbers = false;
            // The listener ignores the value passed in; the handler reads all three sliders
            // itself.
            slider.onValueChanged.AddListener(_ => changed());
            return slider;
        }

        /// <summary>A hex field in the menu's own style, committed on Enter or on leaving.</summary>
        private static TMP_InputField AddHexField(InventoryGui gui, float x, float y, float width, float height,
                                                   Action<string> commit)
        {
            // Built like the name field, but centred and empty, and handed back so the picker can
            // write into it.
            RectTransform well = UiKit.Rect("HexField", s_content);
            UiKit.Place(well, x, y, width, height);
            Image image = well.gameObject.AddComponent<Image>();
            UiKit.StyleField(image, true);
            RectTransform viewport = UiKit.Rect("Viewport", well);
            viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(8f, 0f); viewport.offsetMax = new Vector2(-8f, 0f);
            viewport.gameObject.AddComponent<RectMask2D>();
            TMP_Text label = UiKit.Text(viewport, gui.m_craftingStationName, "", 16f, UiKit.Gold,
                                   TextAlignmentOptions.Center);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero;
            well.gameObject.SetActive(false);
            TMP_InputField field = well.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = viewport;
            field.textComponent = label;
            field.targetGraphic = image;
            field.lineType = TMP_InputField.LineType.SingleLine;
            // Seven characters fits "#RRGGBB" exactly.
            field.characterLimit = 7;
            field.richText = false;
            field.onSelect.AddListener(_ => TypingGuard.Begin());
            field.onDeselect.AddListener(_ => TypingGuard.End());
            field.onEndEdit.AddListener(v => { TypingGuard.End(); commit(v); });
            well.gameObject.SetActive(true);
            return field;
        }

        /// <summary>A chip on the crafting menu's own tab button, with the zone's colour
        /// round its middle and the colour worn now in the middle; the selected chip is
        /// the one that is not clickable.</summary>
        private static Button AddChip(InventoryGui gui, string name, float x, float y,
                                       float size, Color? original, out Image centre,
                                       Action onClick)
        {
            // A clone of the crafting tab button. Replacing onClick with a new event drops any
            // listeners the clone carried.
            GameObject go = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_content);
            Button button = go.GetComponent<Button>();
            go.name = "Chip " + name;
            go.SetActive(true);
            button.interactable = true;
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => onClick());
            UiKit.Place((RectTransform)button.transform, x, y, size + 6f, size + 6f);
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            centre = null;
            // A zone chip hides its label and draws a ring in the zone's own colour, with a centre
            // that refreshPicker recolours to what is worn now.
            if (original.HasValue)
            {
                if (label != null) label.gameObject.SetActive(false);
                RectTransform ring = UiKit.Rect("Ring", button.transform);
                ring.anchorMin = Vector2.zero; ring.anchorMax = Vector2.one;
                ring.offsetMin = new Vector2(4f, 4f); ring.offsetMax = new Vector2(-4f, -4f);
                Image band = ring.gameObject.AddComponent<Image>();
                band.color = original.Value; band.raycastTarget = false;
                RectTransform dot = UiKit.Rect("Now", ring);
                dot.anchorMin = Vector2.zero; dot.anchorMax = Vector2.one;
                dot.offsetMin = new Vector2(8f, 8f); dot.offsetMax = new Vector2(-8f, -8f);
                centre = dot.gameObject.AddComponent<Image>();
                centre.color = original.Value; centre.raycastTarget = false;
            }
            else if (label != null)
            { label.text = name; label.enableAutoSizing = true; label.fontSizeMin = 8f; label.fontSizeMax = 13f; }
            return button;
        }

        /// <summary>A weapon's glow or shine seen through the colour picker: one value,
        /// no zones, no texture and no flash.</summary>
        private static DyeTarget EffectTarget(Player player, ItemDrop.ItemData weapon, bool shine)
        {
            // Both SetAll and SetZone go through here, turning the picked colour into a glow value
            // for the glow or the shine.
            Action<DyeValue> apply = d =>
            {
                GlowValue glow = GlowFromDye(d);
                if (shine) Glow.SetShine(player, weapon, glow); else Glow.Set(player, weapon, glow);
            };
            // Zones is null, so the section draws no chips. Key pairs the weapon with the flag,
            // and Tuple equality compares the parts, so glow and shine keep separate selections.
            return new DyeTarget
            {
                Zones = () => null,
                Get = () => new[] { DyeFromGlow(shine ? Glow.GetShine(weapon) : Glow.Get(weapon)) },
                SetAll = apply,
                SetZone = (zone, count, d) => apply(d),
                BaseTexture = () => null,
                Flash = (zone, count) => { },
                Key = Tuple.Create(weapon, shine),
            };
        }

        /// <summary>The effect's saved value read as a picker value: unset shows as
        /// orange, white as white, and a toned colour as its own hue, saturation and
        /// brightness.</summary>
        private static DyeValue DyeFromGlow(GlowValue glow)
        {
            // An unset effect shows as orange at hue 0.08, the palette's own orange hue. An
            // untoned colour keeps its hue with saturation 0.85 and full brightness.
            if (!glow.IsSet) return DyeValue.Target(Color.HSVToRGB(0.08f, 0.85f, 1f));
            if (glow.White) return DyeValue.Target(new Color(0.95f, 0.95f, 0.95f));
            return DyeValue.Target(Color.HSVToRGB(glow.Hue / 360f, glow.Toned ? glow.Sat / 100f : 0.85f,
                                                   glow.Toned ? glow.Val / 100f : 1f));
        }

        /// <summary>A picker value read back as an effect: nothing for a non-colour,
        /// white for a bright near-grey, else the toned colour.</summary>
        private static GlowValue GlowFromDye(DyeValue d)
        {
            // Anything but an explicit colour clears the effect.
            if (!d.IsTarget) return new GlowValue();
            Color.RGBToHSV(d.TargetColor, out float h, out float s, out float v);
            // Low saturation with enough brightness counts as white: (0.95, 0.95, 0.95), which
            // DyeFromGlow gives for white, has s 0 and v 0.95, so it reads back as white.
            if (s < 0.1f && v > 0.6f) return new GlowValue { IsSet = true, White = true };
            return new GlowValue
            {
                IsSet = true, Toned = true,
                Hue = Mathf.RoundToInt(h * 360f) % 360,
                Sat = Mathf.RoundToInt(s * 100f),
                Val = Mathf.RoundToInt(v * 100f),
            };
        }

        /// <summary>Moves the hue, the saturation or the brightness of a dye by a step.</summary>
        private static void Nudge(ref DyeValue d, int channel, int delta)
        {
            // Channel 0 is hue, 1 saturation, and anything else brightness. No clamping happens
            // here.
            if (channel == 0) d.Hue += delta;
            else if (channel == 1) d.Saturation += delta;
            else d.Brightness += delta;
        }

        /// <summary>The dye that turns a zone, or the whole item, round the hue wheel
        /// to the given hue by the shortest way.</summary>
        private static DyeValue TowardsHue(DyeTarget target, ZoneSet zones, int zone, float targetHue)
        {
            // The starting hue comes from the zone's chip, or from the dominant colour of the base
            // texture.
            float hue, sat;
            if (zones != null && zone >= 0 && zone < zones.Count)
                Color.RGBToHSV(zones.Chips[zone], out hue, out sat, out _);
            else
            {
                Texture source = target.BaseTexture();
                Vector3 dominant = source != null ? TextureDye.Dominant(source) : new Vector3(0f, 0.5f, 0.5f);
                hue = dominant.x; sat = dominant.y;
            }
            float delta = targetHue - hue;
            // Subtracting the rounded value leaves a turn between −0.5 and 0.5. From hue 0.9 to
            // 0.1, −0.8 becomes 0.2, which is 72 degrees forward.
            delta -= Mathf.Round(delta);
            return new DyeValue
            {
                Hue = Mathf.RoundToInt(delta * 360f),
                // A near-neutral mesh has no hue to move, so a hue change also gives it
                // some colour to show for itself.
                Saturation = sat < 0.3f ? 50 : 10,
            };
        }

        /// <summary>One of the palette's fixed colours as a clickable swatch.</summary>
        private static void AddSwatch(float x, float y, float size, Color color, string name, Action onClick)
        {
            // A coloured square with a black outline, made clickable.
            RectTransform home = UiKit.Rect("Swatch" + name, s_content);
            UiKit.Place(home, x, y, size, size);
            Image swatch = home.gameObject.AddComponent<Image>();
            swatch.color = color;
            // A dark border, so a dark swatch still has an edge.
            Outline border = home.gameObject.AddComponent<Outline>();
            border.effectColor = new Color(0f, 0f, 0f, 0.9f);
            border.effectDistance = new Vector2(1.5f, -1.5f);
            Button button = home.gameObject.AddComponent<Button>();
            // The swatch brightens under the pointer and darkens when pressed.
            ColorBlock transition = button.colors;
            // The button's tint multiplies the swatch colour: 0.9 at rest, full under the pointer,
            // 0.7 when pressed.
            transition.highlightedColor = new Color(1f, 1f, 1f, 1f);
            transition.normalColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            transition.pressedColor = new Color(0.7f, 0.7f, 0.7f, 1f);
            button.colors = transition;
            button.targetGraphic = swatch;
            button.onClick.AddListener(() => onClick());
        }

        private static void Build(InventoryGui gui)
        {
            // Built under the parent of the inventory's player panel, as a full-size dimmer at 35%
            // black with the panel centred inside it.
            s_gui = gui;
            RectTransform root = (RectTransform)gui.m_player.parent;
            s_blocker = UiKit.Rect("BraneNoSkinMenu", root);
            s_blocker.anchorMin = Vector2.zero; s_blocker.anchorMax = Vector2.one;
            s_blocker.offsetMin = s_blocker.offsetMax = Vector2.zero;
            s_blocker.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.35f);

            s_menu = UiKit.Rect("Menu", s_blocker);
            s_menu.anchorMin = s_menu.anchorMax = new Vector2(0.5f, 0.5f);
            s_menu.pivot = new Vector2(0.5f, 0.5f);
            // The panel carries a ClickSink.
            s_menu.gameObject.AddComponent<ClickSink>();
            // The fill is the crafting panel's own background, with a plain colour when
            // it has none.
            Image darken = UiKit.Named(gui.m_crafting, "Darken");
            // Without a Darken image on the crafting panel no darken layer is added.
            if (darken != null) UiKit.Fill(s_menu, "Darken", darken, 24f);
            Image board = UiKit.Fill(s_menu, "Board", UiKit.Named(gui.m_crafting, "Bkg"), 0f);
            if (board.sprite == null) board.color = UiKit.PanelFallback;
            board.raycastTarget = true; // nothing on the game's inventory is reachable beneath the menu

            // Everything drawn in the panel lives here, so a rebuild only ever
            // throws away the one thing that has to go.
            s_content = UiKit.Rect("Content", s_menu);
            // Content stretches over the whole panel, so its coordinates match the panel's.
            s_content.anchorMin = Vector2.zero; s_content.anchorMax = Vector2.one;
            s_content.offsetMin = s_content.offsetMax = Vector2.zero;

            // Built hidden; only Open shows it.
            s_blocker.gameObject.SetActive(false);
        }

        /// <summary>Takes the dye off, and for a weapon its glow and shine too.</summary>
        private static void ResetColours(DyeTarget dye, Player player, ItemDrop.ItemData weapon)
        {
            // Clearing with default is the same reset RESET uses.
            if (dye != null) dye.SetAll(default);
            if (weapon != null && player != null)
            {
                Glow.Set(player, weapon, default);
                Glow.SetShine(player, weapon, default);
            }
        }

        // ------------------------------------------------------------------ buttons and pieces

        private static void AddIconButton(InventoryGui gui, Sprite icon, float x, float y,
                                           float size, bool selected, Action onClick)
        {
            // A clone of the crafting tab button with its label emptied and an icon at 72% of its
            // size. A selected button is unclickable and its icon is gold instead of faded
            // parchment.
            GameObject go = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_content);
            Button button = go.GetComponent<Button>();
            go.SetActive(true);
            button.interactable = !selected;
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => onClick());
            UiKit.Place((RectTransform)button.transform, x, y, size, size);
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = "";
            RectTransform iconRect = UiKit.Rect("Icon", button.transform);
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.5f, 0.5f);
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.sizeDelta = new Vector2(size * 0.72f, size * 0.72f);
            iconRect.anchoredPosition = Vector2.zero;
            Image image = iconRect.gameObject.AddComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.color = selected ? UiKit.Gold : new Color(UiKit.Parchment.r, UiKit.Parchment.g, UiKit.Parchment.b, 0.7f);
        }

        /// <summary>
        /// A clone of the crafting tab button. The height is always ColorHeader (30), and selected
        /// means not clickable, which the current colour tab and an empty slot's LOAD both use.
        /// </summary>
        private static void AddButton(InventoryGui gui, string label, float x, float y, float width,
                                       bool selected, Action onClick)
        {
            GameObject go = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_content);
            Button button = go.GetComponent<Button>();
            go.SetActive(true);
            button.interactable = !selected;
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => onClick());
            // Text auto-sizes between 10 and 17, so long labels such as SORT: POWER still fit.
            UiKit.Place((RectTransform)button.transform, x, y, width, ColorHeader);
            TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
            {
                text.text = label;
                text.richText = false;
                text.enableAutoSizing = true;
                text.fontSizeMin = 10f;
                text.fontSizeMax = 17f;
            }
        }

        /// <summary>A darkened box framed by four of the crafting tab's borders.</summary>
        private static void AddBox(InventoryGui gui, float x, float y, float width, float height)
        {
            // A 40% black fill with the tab border drawn along all four edges. The two sides are
            // horizontal dividers of the box's height, turned 90 degrees.
            RectTransform box = UiKit.Rect("Box", s_content);
            UiKit.Place(box, x, y, width, height);
            Image fill = box.gameObject.AddComponent<Image>();
            fill.color = new Color(0f, 0f, 0f, 0.4f); fill.raycastTarget = false;
            Image border = UiKit.Named(gui.m_crafting, "TabsButtons/TabBorder");
            UiKit.Divider(s_content, border, x, y - height / 2f, width);
            UiKit.Divider(s_content, border, x, y + height / 2f, width);
            foreach (float rule in new[] { x - width / 2f, x + width / 2f })
                UiKit.Divider(s_content, border, rule, y, height).rectTransform
                    .localRotation = Quaternion.Euler(0f, 0f, 90f);
        }

        private static void AddRule(InventoryGui gui, float x, float y, float width)
        {
            // One horizontal border line, as used under the title.
            UiKit.Divider(s_content, UiKit.Named(gui.m_crafting, "TabsButtons/TabBorder"), x, y, width);
        }

        private static void AddCaption(InventoryGui gui, string text, float x, float y)
        {
            // Placed under a look cell, 36 below its centre, 96 wide and truncated so long words
            // do not spill into the next cell.
            TMP_Text cell = UiKit.Text(s_content, gui.m_recipeDecription != null ? gui.m_recipeDecription : gui.m_craftingStationName, text, 12f, UiKit.Parchment,
                                 TextAlignmentOptions.Center);
            cell.overflowMode = TextOverflowModes.Truncate;
            UiKit.Place(cell.rectTransform, x, y + LookRow / 2f - 12f, LookRow, 18f);
            cell.raycastTarget = false;
        }

        /// <summary>The inventory's own slot with the icon on it, marked as equipped when
        /// selected; without an icon it carries a red slash unless told not to.</summary>
        private static void AddCell(InventoryGui gui, Sprite icon, string name,
                                     float x, float y, bool selected, Action onClick, bool noSlash = false, float size = 0f)
        {
            // A clone of the inventory's own slot, anchored top-left with y negated, because this
            // layout measures y downward.
            GameObject go = UnityEngine.Object.Instantiate(gui.m_playerGrid.m_elementPrefab, s_content);
            RectTransform rect = (RectTransform)go.transform;
            Vector2 prefabSize = rect.sizeDelta.x > 1f ? rect.sizeDelta : new Vector2(Cell, Cell);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(x, -y);
            // Scaled so the cell is size − 6 wide: a 64-wide prefab in a 96 cell gives 90 / 64 ≈
            // 1.41. A prefab with no width is treated as Cell wide.
            rect.localScale = Vector3.one * (((size > 0f ? size : Cell) - 6f) / prefabSize.x);

            InventoryElement element = go.GetComponent<InventoryElement>();
            element.m_icon.enabled = icon != null;
            element.m_icon.sprite = icon;
            if (icon == null && !noSlash)
            {
                RectTransform slash = UiKit.Rect("HideSlash", go.transform);
                slash.anchorMin = slash.anchorMax = new Vector2(0.5f, 0.5f);
                slash.pivot = new Vector2(0.5f, 0.5f);
                slash.sizeDelta = new Vector2(prefabSize.x * 1.05f, Mathf.Max(3f, prefabSize.x * 0.07f));
                slash.localRotation = Quaternion.Euler(0f, 0f, 45f);
                Image line = slash.gameObject.AddComponent<Image>();
                line.color = new Color(0.85f, 0.15f, 0.1f, 0.95f);
                line.raycastTarget = false;
            }
            // The equipped mark shows the selection. Amount, quality, queue, teleport, food,
            // selection and durability marks, and the key binding, are all switched off.
            element.m_equiped.enabled = selected;
            element.m_amount.enabled = false;
            if (element.m_quality != null) element.m_quality.enabled = false;
            if (element.m_queued != null) element.m_queued.enabled = false;
            if (element.m_noteleport != null) element.m_noteleport.enabled = false;
            if (element.m_food != null) element.m_food.enabled = false;
            if (element.m_selected != null) element.m_selected.SetActive(false);
            element.m_durability.gameObject.SetActive(false);
            TMP_Text binding = go.transform.Find("binding")?.GetComponent<TMP_Text>();
            if (binding != null) binding.enabled = false;
            if (element.m_tooltip != null) element.m_tooltip.Set(name, "", null, default);

            // Left click wears it; the tooltip's own hover handler stays, so the name
            // still shows.
            // The menu is still hidden while its first build runs, so inactive objects are searched too.
            UIInputHandler input = go.GetComponentInChildren<UIInputHandler>(true);
            // Left click calls onClick; the other handlers and the tooltip stay as they were.
            if (input != null) input.m_onLeftClick = _ => onClick();
        }
    }
}
