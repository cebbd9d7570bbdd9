/*
 * Exposes RelatorioExtratoNotasPrazoQuitadas through ICachedReport. Caching is on, logon info is
 * not shared, and the timeout is the shared default. Each CreateReport call returns a new report
 * document. The properties ignore writes, so values set from the designer or from code have no
 * effect.
 */
namespace Melnorel.RenlaZa.Reports {

    using System;
    using System.ComponentModel;
    using System.Drawing;
    using CrystalDecisions.ReportSource;

    [ToolboxBitmap(typeof(CrystalDecisions.Shared.ExportOptions), "report.bmp")]
    public class CachedRelatorioExtratoNotasPrazoQuitadas : Component, ICachedReport {

        public CachedRelatorioExtratoNotasPrazoQuitadas() {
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
            return new RelatorioExtratoNotasPrazoQuitadas {Site=base.Site};
        }

        public virtual String GetCustomizedCacheKey(CrystalDecisions.Shared.RequestContext request) {
            // Null is returned for every request, so this class adds nothing request-specific to
            // the cache key.
            return (null);
        }
    }
}
