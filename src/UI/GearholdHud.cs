using BraneNo.Core;
using UnityEngine;

namespace BraneNo.UI {
    // Per-frame Hud additions: the quickslot bar and the bow ammo overlay.
    internal static class GearholdHud {
        internal static void Tick() {
            Hud hud = Hud.instance;
            // Hud.instance is null when no Hud exists, and both overlays then skip the frame.
            if (hud != null) {
                // Player.m_localPlayer may be null here, and null is passed on unchanged.
                QuickslotBar.TickAll(hud, Player.m_localPlayer);
                BowAmmoOverlay.Tick(hud, Player.m_localPlayer);
            }
        }
    }
}
