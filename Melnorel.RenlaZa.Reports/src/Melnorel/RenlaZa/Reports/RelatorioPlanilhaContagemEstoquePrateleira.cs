namespace Melnorel.RenlaZa.Reports {

    using System;
    using CrystalDecisions.CrystalReports.Engine;

    /// <summary>
    /// Typed report for the shelf stock count sheet, laid out in RelatorioPlanilhaContagemEstoquePrateleira.rpt
    /// (the layout file ships beside the program; it is not part of the sources).
    /// </summary>
    public class RelatorioPlanilhaContagemEstoquePrateleira : ReportClass {

        public override String ResourceName {
            get { return "RelatorioPlanilhaContagemEstoquePrateleira.rpt"; }
            set { }
        }
    }
}
