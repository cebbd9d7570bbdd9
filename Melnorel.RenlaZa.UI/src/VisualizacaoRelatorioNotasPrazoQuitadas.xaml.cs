/*
 * Shows a statement of settled credit-sale notes as a Crystal Report. The caller must call
 * PopularRelatorio before showing the window. It loads the layout from the executable folder and
 * binds a single statement object to the main report and its three subreports.
 */
using RenlaZa.Reports.Data;
using CrystalDecisions.CrystalReports.Engine;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for VisualizacaoRelatorioNotasPrazoQuitadas.xaml
    /// </summary>
    public partial class VisualizacaoRelatorioNotasPrazoQuitadas : Window
    {

        private ReportDocument report;


        public VisualizacaoRelatorioNotasPrazoQuitadas()
        {
            InitializeComponent();
        }


        public void PopularRelatorio(ExtratoNotasPrazoQuitadas ExtratoNotas)
        {
            report = new ReportDocument();

            report.Load(System.IO.Path.Combine(Util.PastaExecutavel, "RelatorioExtratoNotasPrazoQuitadas.rpt"));
            // The single statement is wrapped in a one-item list to feed header table 1, while its
            // note list feeds table 0.
            List<ExtratoNotasPrazoQuitadas> listaExtrato = new List<ExtratoNotasPrazoQuitadas>();
            listaExtrato.Add(ExtratoNotas);
            report.Database.Tables[1].SetDataSource(listaExtrato);
            report.Database.Tables[0].SetDataSource(ExtratoNotas.NotasPrazoQuitacao);
            // Subreports are addressed by position, so each index must match the subreport order
            // inside the .rpt. Index 1 takes requisition products, 2 takes summarized products and
            // 0 takes the total-value items.
            report.Subreports[1].Database.Tables[0].SetDataSource(ExtratoNotas.ProdutosRequisicoesQuitacao);
            report.Subreports[2].Database.Tables[0].SetDataSource(ExtratoNotas.ProdutosSumarizadosQuitacao);
            report.Subreports[0].Database.Tables[0].SetDataSource(ExtratoNotas.ItensValorTotal);
            report.SetParameterValue("NomeEmpresa", Sistema.Registro.RazaoSocialOuNomeFantasia);


            this.crystalReportViewer.ShowRefreshButton = false;
            this.crystalReportViewer.ViewerCore.ReportSource = report;
            this.crystalReportViewer.Owner = this;
        }

    }
}
