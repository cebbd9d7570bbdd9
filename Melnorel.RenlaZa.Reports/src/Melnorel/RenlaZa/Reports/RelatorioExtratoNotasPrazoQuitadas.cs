namespace Melnorel.RenlaZa.Reports {

    using System;
    using CrystalDecisions.CrystalReports.Engine;

    /// <summary>
    /// Typed report for the settled credit notes statement, laid out in RelatorioExtratoNotasPrazoQuitadas.rpt
    /// (the layout file ships beside the program; it is not part of the sources).
    /// </summary>
    public class RelatorioExtratoNotasPrazoQuitadas : ReportClass {

        public override String ResourceName {
            get { return "RelatorioExtratoNotasPrazoQuitadas.rpt"; }
            set { }
        }
    }
}
