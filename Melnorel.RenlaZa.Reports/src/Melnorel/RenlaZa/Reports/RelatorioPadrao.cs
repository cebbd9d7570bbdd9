namespace Melnorel.RenlaZa.Reports {

    using System;
    using CrystalDecisions.CrystalReports.Engine;

    /// <summary>
    /// Typed report for the standard report, laid out in RelatorioPadrao.rpt
    /// (the layout file ships beside the program; it is not part of the sources).
    /// </summary>
    public class RelatorioPadrao : ReportClass {

        public override String ResourceName {
            get { return "RelatorioPadrao.rpt"; }
            set { }
        }
    }
}
