namespace BraneNo.Core
{
    /// <summary>
    /// Every kind of item that can live in a numbered slot, and the slot number for each.
    /// </summary>
    internal enum GearSlot
    {
        /// <summary>
        /// Each value is the slot number itself, so members must not be renumbered.
        /// </summary>
        Helmet = 0,
        Chest = 1,
        Legs = 2,
        Shoulder = 3,
        Utility = 4,
        Trinket = 5,
        Coins = 6,
        Shield = 7,
        /// <summary>
        /// Slot 8 has no member.
        /// </summary>
        Ammo = 9,
        Ammo2 = 10,
        Ammo3 = 11,
        Trinket2 = 12,
        Trinket3 = 13,
        Utility2 = 14,
        Utility3 = 15,
        Quick1 = 16,
        Quick2 = 17,
        Quick3 = 18,
        Quick4 = 19,
        Quick5 = 20,
        Quick6 = 21,
        Quick7 = 22,
        Quick8 = 23,
        Food1 = 24,
        Food2 = 25,
        Food3 = 26,
        Mead1 = 27,
        Mead2 = 28,
        Mead3 = 29,
        Holster = 30,
        /// <summary>
        /// Slot 31 has no member.
        /// </summary>
        Custom1 = 32,
        Custom2 = 33,
        Custom3 = 34,
        Custom4 = 35,
        Custom5 = 36,
        Custom6 = 37,
        Custom7 = 38,
        Custom8 = 39,
        Custom9 = 40,
    }
}
