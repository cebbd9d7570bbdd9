/*
 * Plain data holder linking a profile type and its logical profile to a parent object and the WPF
 * element showing it on screen.
 */
using System.Windows;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    public class PerfilTela
    {
        public TipoPerfil TipoPerfil { get; set; }

        public PerfilLogico PerfilLogicoCorrespondente { get; set; }

        public object ObjetoPai { get; set; }

        public DependencyObject ControleTela { get; set; }
    }
}
