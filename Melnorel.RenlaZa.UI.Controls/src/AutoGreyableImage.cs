/*
 * Dims the image when it is disabled: a metadata override on IsEnabled attaches a change callback
 * that sets opacity from the new value.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Imagem que fica esmaecida quando desabilitada (setas "mais opções" dos painéis rolantes).
    /// </summary>
    public class AutoGreyableImage : Image
    {
        static AutoGreyableImage()
        {
            // The override applies only to this type, and the callback runs only on changes, so an
            // image that starts enabled keeps its default opacity.
            IsEnabledProperty.OverrideMetadata(typeof(AutoGreyableImage), new FrameworkPropertyMetadata(true, new PropertyChangedCallback(OnAutoGreyScaleImageIsEnabledPropertyChanged)));
        }

        private static void OnAutoGreyScaleImageIsEnabledPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            AutoGreyableImage imagem = (AutoGreyableImage)source;
            // Disabling sets Opacity to 0.4, and re-enabling restores 1.0.
            imagem.Opacity = (bool)args.NewValue ? 1.0 : 0.4;
        }
    }
}
