namespace BraneNo.Core
{
    /// <summary>
    /// Each value is the slot's index in the hidden block: index % Width is the column, index /
    /// Width the row, so 9 is row 1, column 1. Value 8 is unused.
    /// </summary>
    internal enum GearSlot
    {
        Helmet = 0,
        Chest = 1,
        Legs = 2,
        Shoulder = 3,
        Utility = 4,
        Trinket = 5,
        Coins = 6,
        Shield = 7,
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
        Holster = 30
    }
}
