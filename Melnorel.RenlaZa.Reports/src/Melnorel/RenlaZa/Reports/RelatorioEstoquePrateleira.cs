namespace Melnorel.RenlaZa.Reports {

    using System;
    using CrystalDecisions.CrystalReports.Engine;

    /// <summary>
    /// Typed report for the shelf stock report, laid out in RelatorioEstoquePrateleira.rpt
    /// (the layout file ships beside the program; it is not part of the sources).
    /// </summary>
    public class RelatorioEstoquePrateleira : ReportClass {

        public override String ResourceName {
            get { return "RelatorioEstoquePrateleira.rpt"; }
            set { }
        }
    }
}
