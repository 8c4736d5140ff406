/*
 * Styles Lyngbakr's map pin: his own name and icon. No art ships with the mod, so the icon is a
 * blank placeholder sprite made here.
 */
using UnityEngine;

namespace Lyngbakr
{
    internal static class MapIcon
    {
        private static Sprite _icon;

        internal static void Apply(Minimap.PinData pin)
        {
            if (_icon == null)
            {
                Texture2D tex = new Texture2D(32, 32);
                _icon = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
                _icon.name = "LyngbakrIcon";
            }
            pin.m_icon = _icon;
            pin.m_name = "Lyngbakr";
        }
    }
}
