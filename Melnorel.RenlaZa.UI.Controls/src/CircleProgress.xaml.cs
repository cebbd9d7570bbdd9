/*
 * Code-behind for a user control whose constructor only loads its XAML layout; it adds no state,
 * methods or event handling of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Melnorel.RenlaZa.UI
{
	public partial class CircleProgress : UserControl
	{
		#region Variáveis

		#endregion

		#region Construtores

		public CircleProgress()
		{
			InitializeComponent();
		}

		#endregion

		#region Métodos

		#endregion

		#region Eventos

		#endregion

		#region Eventos dos Componentes da Interface

		#endregion
	}
}
