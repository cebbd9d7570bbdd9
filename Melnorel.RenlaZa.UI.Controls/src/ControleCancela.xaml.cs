/*
 * A user control around one button that re-raises the button's click as its own Click event, with
 * the control as sender, and holds an IpCancela string set by the host.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for ControleCancela.xaml
    /// </summary>
    public partial class ControleCancela : UserControl
    {
        public string IpCancela { get; set; }

        public event RoutedEventHandler Click;

        public ControleCancela()
        {
            InitializeComponent();            
        }
        
        private void buttonControleCancela_Click(object sender, RoutedEventArgs e)
        {
            // Raised only when a handler is attached, and with a new RoutedEventArgs instead of
            // the button's original arguments.
            if (Click != null)
                Click(this, new RoutedEventArgs());
        }
    }
}
