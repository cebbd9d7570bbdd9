/*
 * Stretches the grid's content to fill whatever size layout offers, relative to the control's
 * Width and Height right after its markup loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaBase.xaml
    /// </summary>
    public partial class Tela : UserControl
    {
        Size originalSize;

        public Tela()
        {
            InitializeComponent();
             originalSize = new Size(this.Width, this.Height);
        }

        protected override Size MeasureOverride(Size constraint)
        {
 
            // For example, a screen designed at 800x600 and offered 1600x900 has its content
            // scaled by 2 horizontally and 1.5 vertically.
            gridBase.LayoutTransform = new ScaleTransform(constraint.Width / originalSize.Width,
                                                             constraint.Height / originalSize.Height);
            return base.MeasureOverride(constraint);
        }


    }
}
