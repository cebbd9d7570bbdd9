/*
 * Adapts the RelatorioEstoquePrateleira report to the Crystal Reports ICachedReport contract so a
 * report source can cache it. It reports fixed caching settings and builds a new report document
 * on each CreateReport call. Every setter is empty, so assigned values are dropped, and a subclass
 * must override a property to change it.
 */
namespace Melnorel.RenlaZa.Reports {

    using System;
    using System.ComponentModel;
    using System.Drawing;
    using CrystalDecisions.ReportSource;

    [ToolboxBitmap(typeof(CrystalDecisions.Shared.ExportOptions), "report.bmp")]
    public class CachedRelatorioEstoquePrateleira : Component, ICachedReport {

        public CachedRelatorioEstoquePrateleira() {
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual Boolean IsCacheable {
            get { return true; }
            set { }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual Boolean ShareDBLogonInfo {
            get { return false; }
            set { }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual TimeSpan CacheTimeOut {
            get { return CachedReportConstants.DEFAULT_TIMEOUT; }
            set { }
        }

        public virtual CrystalDecisions.CrystalReports.Engine.ReportDocument CreateReport() {
            // Passing this component's Site places the new report in the same designer container
            // as the wrapper.
            return new RelatorioEstoquePrateleira {Site=base.Site};
        }

        public virtual String GetCustomizedCacheKey(CrystalDecisions.Shared.RequestContext request) {
            return (null);
        }
    }
}
