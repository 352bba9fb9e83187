/*
 * Builds the rich-text character-stats panel for a player as one string. Build clears a shared
 * StringBuilder and writes armour, weight and equipment-modifier rows. It then calls the section
 * writers in a fixed order: weapon, shield, trinkets, utilities, enchantments, and finally
 * resistances. Each section writes its header only when it has at least one line to show. Affix
 * and tooltip text is stripped of tags and clipped to a fixed width so it fits the column. All
 * calls share the one static builder, so two Build calls must not run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BraneNo.Core;
using BraneNo.Patches;
using UnityEngine;

namespace BraneNo.UI {
    // "Character stats": armour, weight, equipment modifiers, weapon, shield, trinket and utility
    // details, summed enchantments and damage resistances.
    internal static class CharacterSheet {
        /// <summary>
        /// Hex colours for the &lt;color=...&gt; tags. Head is used for titles and names, Muted for
        /// secondary text, Good and Bad for helpful and harmful values, and Magic for affix lines.
        /// </summary>
        private const string Head = "#ffc96e";
        private const string Muted = "#9a907e";
        private const string Good = "#8fd16a";
        private const string Bad = "#e06a5a";
        private const string Magic = "#8fb8ff";

        /// <summary>
        /// Damage types checked for resistances, in display order. Chop and Pickaxe are not listed,
        /// so their modifiers never appear under RESISTANCES.
        /// </summary>
        private static readonly (HitData.DamageType, string)[] s_damageTypes = {
            (HitData.DamageType.Blunt, "Blunt"), (HitData.DamageType.Slash, "Slash"),
            (HitData.DamageType.Pierce, "Pierce"), (HitData.DamageType.Fire, "Fire"),
            (HitData.DamageType.Frost, "Frost"), (HitData.DamageType.Lightning, "Lightning"),
            (HitData.DamageType.Poison, "Poison"), (HitData.DamageType.Spirit, "Spirit"),
        };

        /// <summary>
        /// One builder is reused by every Build. The 1024 is only the starting capacity and grows
        /// as needed, and ToString hands back an independent string.
        /// </summary>
        private static readonly StringBuilder s_sb = new StringBuilder(1024);

        internal static string Build(Player player) {
            // The builder keeps its contents between calls, so without Clear the previous sheet
            // would come before the new one.
            s_sb.Clear();

            Inventory inventory = player.GetInventory();
            Row(s_sb, "Armor", player.GetBodyArmor().ToString("0"));
            // Rounded to whole numbers, for example "143 / 300".
            Row(s_sb, "Weight", inventory.GetTotalWeight().ToString("0") + " / " + player.GetMaxCarryWeight().ToString("0"));

            // Stamina rows pass higherIsBetter false because a negative modifier means less
            // stamina spent, and that is coloured as good.
            Percent(s_sb, "Movement", player.GetEquipmentMovementModifier(), higherIsBetter: true);
            Percent(s_sb, "Heat resist.", player.GetEquipmentHeatResistanceModifier(), higherIsBetter: true);
            Percent(s_sb, "Run stamina", player.GetEquipmentRunStaminaModifier(), higherIsBetter: false);
            Percent(s_sb, "Attack stamina", player.GetEquipmentAttackStaminaModifier(), higherIsBetter: false);
            Percent(s_sb, "Block stamina", player.GetEquipmentBlockStaminaModifier(), higherIsBetter: false);
            Percent(s_sb, "Dodge stamina", player.GetEquipmentDodgeStaminaModifier(), higherIsBetter: false);
            Percent(s_sb, "Jump stamina", player.GetEquipmentJumpStaminaModifier(), higherIsBetter: false);
            Percent(s_sb, "Swim stamina", player.GetEquipmentSwimStaminaModifier(), higherIsBetter: false);
            Percent(s_sb, "Sneak stamina", player.GetEquipmentSneakStaminaModifier(), higherIsBetter: false);

            AppendWeapon(s_sb, player);
            AppendShield(s_sb, player);
            AppendTrinkets(s_sb, player);
            AppendUtilities(s_sb, player);
            AppendEnchantments(s_sb, player);

            HitData.DamageModifiers modifiers = player.GetDamageModifiers(null);
            // The flag makes the RESISTANCES header appear once, before the first non-Normal type,
            // and not at all if every type is Normal.
            bool any = false;
            foreach ((HitData.DamageType type, string label) in s_damageTypes) {
                HitData.DamageModifier modifier = modifiers.GetModifier(type);
                if (modifier != HitData.DamageModifier.Normal) {
                    if (!any) {
                        s_sb.Append("\n<color=").Append(Head).Append(">RESISTANCES</color>\n");
                        any = true;
                    }
                    Row(s_sb, label, Describe(modifier));
                }
            }

            return s_sb.ToString();
        }

        /// <summary>
        /// Index-aligned with the ten-element parts array in AppendWeapon, so both orders must
        /// change together.
        /// </summary>
        private static readonly string[] s_damageNames =
            { "Blunt", "Slash", "Pierce", "Chop", "Pickaxe", "Fire", "Frost", "Lightning", "Poison", "Spirit" };

        /// <summary>
        /// s_number matches an optionally signed integer or decimal with '.' or ',' as separator,
        /// such as "+12", "-3.5" or "7,25". s_tags is lazy, so "&lt;color=red&gt;+5&lt;/color&gt;"
        /// becomes "+5" and not an empty string.
        /// </summary>
        private static readonly Regex s_number = new Regex(@"[+-]?\d+(?:[.,]\d+)?");
        private static readonly Regex s_tags = new Regex(@"<.*?>");

        /// <summary>
        /// Shows the right-hand item, or else a left-hand item that is neither shield nor torch.
        /// With neither, nothing is written, not even the header.
        /// </summary>
        private static void AppendWeapon(StringBuilder sb, Player player) {
            ItemDrop.ItemData left = Access.LeftItem(player);
            ItemDrop.ItemData right = Access.RightItem(player);
            if (right == null && left != null
                && left.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield
                && left.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) {
                right = left;
            }
            if (right == null) {
                return;
            }

            Header(sb, "WEAPON");
            HitData.DamageTypes d = right.GetDamage();
            // Only positive damage parts get a row, each labelled by the same index in
            // s_damageNames.
            float[] parts = { d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe,
                              d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
            for (int i = 0; i < parts.Length; i++) {
                if (parts[i] > 0f) {
                    Row(sb, s_damageNames[i], parts[i].ToString("0"));
                }
            }
            Attack attack = right.m_shared.m_attack;
            if (attack != null && attack.m_attackStamina > 0f) {
                Row(sb, "Stamina use", attack.m_attackStamina.ToString("0"));
            }
            if (attack != null && attack.m_attackEitr > 0f) {
                Row(sb, "Eitr use", attack.m_attackEitr.ToString("0"));
            }

            // Block stats also appear for weapons, under the WEAPON header.
            AppendBlock(sb, right);
            if (right.m_shared.m_attackForce > 0f) {
                Row(sb, "Knockback", right.m_shared.m_attackForce.ToString("0"));
            }
            if (right.m_shared.m_backstabBonus > 1f) {
                // "0.#" keeps at most one decimal, so 2.5 prints "2.5x" and 3 prints "3x".
                Row(sb, "Backstab", right.m_shared.m_backstabBonus.ToString("0.#") + "x");
            }
            if (right.m_shared.m_useDurability) {
                Row(sb, "Durability", right.m_durability.ToString("0") + " / " + right.GetMaxDurability().ToString("0"));
            }

            // Lists every affix, epic or not. The summed ENCHANTMENTS section instead skips epic
            // lines.
            foreach ((string line, bool _) in PathOfValheiman.Affixes(right)) {
                sb.Append("<color=").Append(Magic).Append('>').Append(Clip(s_tags.Replace(line, "").Trim(), 34)).Append("</color>\n");
            }
        }

        /// <summary>
        /// Collects the worn armour pieces, the trinket slot, a left-hand shield and any extra
        /// trinkets, then merges their non-epic affix lines by wording.
        /// </summary>
        private static void AppendEnchantments(StringBuilder sb, Player player) {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData> {
                Access.HelmetItem(player), Access.ChestItem(player),
                Access.LegItem(player), Access.ShoulderItem(player), Access.TrinketItem(player),
            };
            ItemDrop.ItemData shield = Access.LeftItem(player);
            if (shield != null && shield.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) {
                items.Add(shield);
            }
            items.AddRange(Trinkets.ActiveExtras(player)
                .FindAll(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket));

            // Remembers when each template was first seen, because Dictionary enumeration order is
            // not guaranteed.
            List<string> order = new List<string>();
            Dictionary<string, (double[] Sums, bool[] Signed, int[] Decimals)> groups =
                new Dictionary<string, (double[], bool[], int[])>();
            foreach (ItemDrop.ItemData item in items) {
                foreach ((string line, bool epic) in PathOfValheiman.Affixes(item)) {
                    if (epic) {
                        continue;
                    }
                    string readable = s_tags.Replace(line, "").Trim();
                    MatchCollection numbers = s_number.Matches(readable);
                    // Lines that differ only in their numbers share one template. For example,
                    // "+5% Fire damage" and "+3% Fire damage" both become "{#}% Fire damage".
                    string template = s_number.Replace(readable, "{#}");
                    if (!groups.TryGetValue(template, out (double[] Sums, bool[] Signed, int[] Decimals) group)) {
                        // The arrays are sized from the first line seen with this template. The
                        // loop bound below keeps later lines from indexing past them.
                        group = (new double[numbers.Count], new bool[numbers.Count], new int[numbers.Count]);
                        groups[template] = group;
                        order.Add(template);
                    }
                    for (int n = 0; n < numbers.Count && n < group.Sums.Length; n++) {
                        string value = numbers[n].Value;
                        // A comma is turned into a dot and parsed with the invariant culture, so
                        // "1,5" reads as 1.5 whatever the game's locale.
                        group.Sums[n] += double.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture);
                        // Once any contributing value had an explicit '+', the merged number keeps
                        // one as long as its sum is not negative.
                        group.Signed[n] |= value.StartsWith("+");
                        int separator = value.IndexOfAny(new[] { '.', ',' });
                        // Keeps the most fractional digits seen: "1.5" and "2.25" give 2 decimals,
                        // so the sum prints "3.75".
                        group.Decimals[n] = Math.Max(group.Decimals[n], separator < 0 ? 0 : value.Length - separator - 1);
                    }
                }
            }
            if (order.Count == 0) {
                return;
            }

            Header(sb, "ENCHANTMENTS");
            foreach (string template in order) {
                (double[] sums, bool[] signed, int[] decimals) = groups[template];
                int index = 0;
                // The evaluator runs once per placeholder, left to right, so index maps the nth
                // {#} to the nth sum. With the earlier example the sum is 8, signed, with 0
                // decimals, giving "+8% Fire damage". Values +5 and -8 give "-3", because the sign
                // comes from formatting.
                string line = Regex.Replace(template, @"\{#\}", _ => {
                    int n = index++;
                    string number = sums[n].ToString("F" + decimals[n], CultureInfo.InvariantCulture);
                    return signed[n] && sums[n] >= 0 ? "+" + number : number;
                });
                sb.Append("<color=").Append(Magic).Append('>').Append(Clip(line, 34)).Append("</color>\n");
            }
        }

        private static void AppendShield(StringBuilder sb, Player player) {
            ItemDrop.ItemData left = Access.LeftItem(player);
            // Only a left-hand item of shield type gets a section; a left-hand weapon was already
            // shown by AppendWeapon.
            if (left == null || left.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) {
                return;
            }
            Header(sb, "SHIELD");
            AppendBlock(sb, left);
        }

        private static void AppendTrinkets(StringBuilder sb, Player player) {
            // The 3 is only an initial capacity, not a limit on how many trinkets are shown.
            List<ItemDrop.ItemData> trinkets = new List<ItemDrop.ItemData>(3);
            ItemDrop.ItemData fixedTrinket = Access.TrinketItem(player);
            if (fixedTrinket != null) {
                trinkets.Add(fixedTrinket);
            }
            trinkets.AddRange(Trinkets.ActiveExtras(player).FindAll(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket));
            if (trinkets.Count == 0) {
                return;
            }

            Header(sb, "TRINKETS");
            // Summed over all trinkets, then written with "+0;-0", so 12.6 prints "+13".
            float maxAdrenaline = 0f;
            foreach (ItemDrop.ItemData trinket in trinkets) {
                maxAdrenaline += trinket.m_shared.m_maxAdrenaline;
            }
            if (maxAdrenaline != 0f) {
                Row(sb, "Max adrenaline", "<color=" + Good + ">" + maxAdrenaline.ToString("+0;-0") + "</color>");
            }
            // For each trinket, the full-adrenaline effect comes first, then the worn effect, then
            // its implicit lines.
            foreach (ItemDrop.ItemData trinket in trinkets) {
                Effect(sb, trinket.m_shared.m_fullAdrenalineSE, "at full adrenaline");
                Effect(sb, trinket.m_shared.m_equipStatusEffect, "while worn");
                foreach (string affix in PathOfValheiman.Implicits(trinket)) {
                    sb.Append("  ").Append(Clip(s_tags.Replace(affix, "").Trim(), 34)).Append('\n');
                }
            }
        }

        private static void AppendUtilities(StringBuilder sb, Player player) {
            // For each utility item, writes its name, then up to four equip-effect lines, its
            // implicits and its non-epic affixes. When none of these produced a line, a stat
            // summary is written instead.
            List<ItemDrop.ItemData> utilities = new List<ItemDrop.ItemData>(3);
            ItemDrop.ItemData fixedUtility = Access.UtilityItem(player);
            if (fixedUtility != null) {
                utilities.Add(fixedUtility);
            }
            utilities.AddRange(Trinkets.ActiveExtras(player)
                .FindAll(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility));
            if (utilities.Count == 0) {
                return;
            }

            Header(sb, "UTILITY");
            foreach (ItemDrop.ItemData utility in utilities) {
                sb.Append("<color=").Append(Head).Append('>').Append(Clip(Localization.instance.Localize(utility.m_shared.m_name), 30)).Append("</color>\n");
                // Counts every line written for this item, so the summary fallback below is used
                // only when nothing else was shown.
                int shown = 0;
                if (utility.m_shared.m_equipStatusEffect != null) {
                    shown += EffectLines(sb, utility.m_shared.m_equipStatusEffect);
                }
                foreach (string affix in PathOfValheiman.Implicits(utility)) {
                    sb.Append("  ").Append(Clip(s_tags.Replace(affix, "").Trim(), 34)).Append('\n');
                    shown++;
                }
                foreach ((string line, bool epic) in PathOfValheiman.Affixes(utility)) {
                    if (!epic) {
                        sb.Append("  <color=").Append(Magic).Append('>').Append(Clip(s_tags.Replace(line, "").Trim(), 34)).Append("</color>\n");
                        shown++;
                    }
                }
                if (shown == 0) {
                    sb.Append("  <color=").Append(Muted).Append('>').Append(Clip(UtilitySummary(utility), 34)).Append("</color>\n");
                }
            }
        }

        // a utility that shows no effect, implicit or affix line is summed up from its plain stats
        private static string UtilitySummary(ItemDrop.ItemData item) {
            // Movement is stored as a fraction, so 0.05 becomes "Movement +5%". With neither stat
            // set, the result is "no extra effect".
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            List<string> parts = new List<string>();
            if (shared.m_movementModifier != 0f) {
                parts.Add("Movement " + (shared.m_movementModifier * 100f).ToString("+0;-0") + "%");
            }
            if (shared.m_maxAdrenaline != 0f) {
                parts.Add("Max adrenaline " + shared.m_maxAdrenaline.ToString("+0;-0"));
            }
            return parts.Count > 0 ? string.Join(", ", parts) : "no extra effect";
        }

        // up to four readable lines of a status effect's tooltip
        private static int EffectLines(StringBuilder sb, StatusEffect effect) {
            // A null tooltip becomes empty text, which splits into one blank line and so writes
            // nothing.
            string text = Localization.instance.Localize(effect.GetTooltipString() ?? "");
            int count = 0;
            foreach (string line in text.Split('\n')) {
                string readable = s_tags.Replace(line, "").Trim();
                if (readable.Length == 0) {
                    continue;
                }
                // Blank lines after tag stripping do not count. On the fifth readable line count
                // is already 5 when the loop breaks.
                if (++count > 4) {
                    break;
                }
                sb.Append("  ").Append(Clip(readable, 34)).Append('\n');
            }
            // The Min reports 4 in that case, matching the number of lines actually written.
            return Math.Min(count, 4);
        }

        private static void Effect(StringBuilder sb, StatusEffect effect, string when) {
            if (effect == null) {
                return;
            }
            // Writes the effect name, clipped to 22 characters, followed by the muted condition
            // text such as "while worn". The tooltip lines below use the same four-line limit as
            // EffectLines, but no count is returned.
            sb.Append("<color=").Append(Head).Append('>').Append(Clip(Localization.instance.Localize(effect.m_name), 22)).Append("</color> <color=").Append(Muted).Append('>').Append(when).Append("</color>\n");
            string desc = Localization.instance.Localize(effect.GetTooltipString() ?? "");
            int count = 0;
            foreach (string line in desc.Split('\n')) {
                string readable = s_tags.Replace(line, "").Trim();
                if (readable.Length == 0) {
                    continue;
                }
                if (++count > 4) {
                    break;
                }
                sb.Append("  ").Append(Clip(readable, 34)).Append('\n');
            }
        }

        private static string Clip(string text, int max) {
            // Longer text keeps max - 1 characters plus an ellipsis, so the result is exactly max
            // long. With max 34, a 40-character line becomes 33 characters and "…".
            return text.Length <= max ? text : text.Substring(0, max - 1) + "…";
        }

        private static void Header(StringBuilder sb, string title) {
            // The leading newline leaves a blank line between sections.
            sb.Append("\n<color=").Append(Head).Append('>').Append(title).Append("</color>\n");
        }

        private static void AppendBlock(StringBuilder sb, ItemDrop.ItemData item) {
            // Block force is shown only when the item has positive block armour. The parry bonus
            // is shown only above 1x.
            float armor = item.GetBaseBlockPower(item.m_quality);
            if (armor > 0f) {
                Row(sb, "Block armor", armor.ToString("0"));
                Row(sb, "Block force", item.GetDeflectionForce(item.m_quality).ToString("0"));
            }
            if (item.m_shared.m_timedBlockBonus > 1f) {
                Row(sb, "Parry bonus", item.m_shared.m_timedBlockBonus.ToString("0.#") + "x");
            }
        }

        private static void Row(StringBuilder sb, string label, string value) {
            // The pos tag starts each value at 58% of the line width, so values line up in a
            // column whatever the label length.
            sb.Append(label).Append("<pos=58%>").Append(value).Append('\n');
        }

        private static void Percent(StringBuilder sb, string label, float value, bool higherIsBetter) {
            // Values under 0.5% either way would round to "+0%" or "-0%", so they are not shown.
            if (value > -0.005f && value < 0.005f) {
                return;
            }
            // For example, a run stamina modifier of -0.1 with higherIsBetter false counts as good
            // and shows a green "-10%".
            bool good = higherIsBetter ? value > 0f : value < 0f;
            Row(sb, label, "<color=" + (good ? Good : Bad) + ">" + (value * 100f).ToString("+0;-0") + "%</color>");
        }

        private static string Describe(HitData.DamageModifier modifier) {
            // Resistant levels are coloured as good and weak levels as bad. Normal, and any value
            // not listed, falls through to the muted "Normal".
            switch (modifier) {
                case HitData.DamageModifier.Immune: return "<color=" + Good + ">Immune</color>";
                case HitData.DamageModifier.Ignore: return "<color=" + Good + ">Ignored</color>";
                case HitData.DamageModifier.VeryResistant: return "<color=" + Good + ">Very resistant</color>";
                case HitData.DamageModifier.Resistant: return "<color=" + Good + ">Resistant</color>";
                case HitData.DamageModifier.SlightlyResistant: return "<color=" + Good + ">Slightly resistant</color>";
                case HitData.DamageModifier.SlightlyWeak: return "<color=" + Bad + ">Slightly weak</color>";
                case HitData.DamageModifier.Weak: return "<color=" + Bad + ">Weak</color>";
                case HitData.DamageModifier.VeryWeak: return "<color=" + Bad + ">Very weak</color>";
                default: return "<color=" + Muted + ">Normal</color>";
            }
        }
    }
}
