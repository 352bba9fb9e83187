// Stand-in for another mod that adds equipment slots of its own, which Gearhold declares incompatible: a plug-in
// that is only ever installed.
using BepInEx;

namespace ExtraSlots
{
    [BepInPlugin("shudnal.ExtraSlots", "Extra Slots", "1.0.0")]
    public class ExtraSlotsPlugin : BaseUnityPlugin { }
}
