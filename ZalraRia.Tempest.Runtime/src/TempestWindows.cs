/*
 * Open reports whether any menu or window that covers the HUD is showing, including the kit's own
 * block flag and the compendium dialog hosted by the inventory.
 */
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Tempest.Runtime
{
    public static class TempestWindows
    {
        public static bool Open()
        {
            return KitWindows.HudBlocked || Minimap.IsOpen() || InventoryGui.IsVisible() || Compendium()
                || Menu.IsVisible() || StoreGui.IsVisible() || TextInput.IsVisible()
                || (TextViewer.instance != null && TextViewer.instance.IsVisible());
        }

        private static bool Compendium()
        {
            // The compendium counts as open only while its dialog object is active in the
            // hierarchy.
            TextsDialog dialog = InventoryGui.instance != null ? InventoryGui.instance.m_textsDialog : null;
            return dialog != null && dialog.gameObject.activeInHierarchy;
        }
    }
}
