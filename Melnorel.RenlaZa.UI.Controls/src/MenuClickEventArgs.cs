/*
 * Carries the menu value of a click, set by the constructor, plus a ControleMenu the caller may
 * assign afterward.
 */
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    public class MenuClickEventArgs
    {
        public MenuClickEventArgs(Menus menu)
        {
            Menu = menu;
        }

        public Menus Menu { get; set; }
        public ControleMenu ControleMenu { get; set; }
    }
}
