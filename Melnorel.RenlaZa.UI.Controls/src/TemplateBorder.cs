namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Borda retangular para ser utilizada como Template
    /// </summary>
    public class TemplateBorder : System.Windows.Controls.Border
    {
        /// <summary>
        /// Construtor estático do tipo TemplateBorder
        /// </summary>
        static TemplateBorder()
        {
            // Makes WPF look up the default style keyed on TemplateBorder rather than the one for
            // Border.
            System.Windows.FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(TemplateBorder), new System.Windows.FrameworkPropertyMetadata(typeof(TemplateBorder)));
        }
    }
}
