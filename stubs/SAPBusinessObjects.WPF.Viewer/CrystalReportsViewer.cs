// Stand-in for the Crystal Reports WPF viewer (SAPBusinessObjects.WPF.Viewer; not served by any package
// registry). Only the members part 014 names. The report runtime stand-in (stubs/CrystalReports)
// renders nothing, so the viewer keeps the report source it is given and shows nothing.
using System.Windows;
using System.Windows.Controls;

namespace SAPBusinessObjects.WPF.Viewer
{
    /// <summary>The viewer's core: the report it shows.</summary>
    public class ViewerCore
    {
        public object ReportSource { get; set; }
    }

    /// <summary>Report viewer control.</summary>
    public class CrystalReportsViewer : UserControl
    {
        private readonly ViewerCore viewerCore = new ViewerCore();

        public ViewerCore ViewerCore { get { return viewerCore; } }
        public bool ShowRefreshButton { get; set; }
        public Window Owner { get; set; }
    }
}
