/*
 * Stand-in for the DevExpress WPF gauges (DevExpress.Xpf.Gauges): a circular gauge with arc scales, needles and
 * custom elements, holding the values the screens set; the custom elements are shown, nothing else is drawn.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DevExpress.Xpf.Gauges
{
    [ContentProperty("Scales")]
    public class CircularGaugeControl : Control
    {
        private readonly ObservableCollection<ArcScale> scales = new ObservableCollection<ArcScale>();
        public ObservableCollection<ArcScale> Scales { get { return scales; } }
    }

    public class ArcScale : FrameworkContentElement
    {
        private readonly ObservableCollection<ArcScaleNeedle> needles = new ObservableCollection<ArcScaleNeedle>();
        private readonly ObservableCollection<ScaleCustomElement> customElements = new ObservableCollection<ScaleCustomElement>();

        public double StartValue { get; set; }
        public double EndValue { get; set; } = 100;
        public ObservableCollection<ArcScaleNeedle> Needles { get { return needles; } }
        public ObservableCollection<ScaleCustomElement> CustomElements { get { return customElements; } }
    }

    public class ArcScaleNeedle : FrameworkContentElement
    {
        public double Value { get; set; }
    }

    [ContentProperty("Content")]
    public class ScaleCustomElement : ContentControl { }
}
