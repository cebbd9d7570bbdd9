/*
 * Shows the current shift's shelf stock as a Crystal Report. The caller must call
 * PopularRelatorioEstoquePrateleira before showing the window, because the viewer has no source
 * until then. That method loads one of two .rpt layouts from the executable folder, turns each
 * stock summary into a flat report row and fills the header parameters from the global Sistema
 * state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using RenlaZa.Reports.Data;
using CrystalDecisions.CrystalReports.Engine;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using System.IO;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for VisualizacaoRelatorio.xaml
    /// </summary>
    public partial class VisualizacaoRelatorio : Window
    {

        /// <summary>
        /// Each populate call replaces this with a newly loaded document, which the viewer then
        /// displays.
        /// </summary>
        private ReportDocument report;


        public VisualizacaoRelatorio()
        {
            InitializeComponent();
        }


        public void PopularRelatorioEstoquePrateleira(List<EstoqueProdutoLocalResumoTurno> listaResumoEstoque, bool planilhaContagem)
        {
            string rpt;
            // planilhaContagem picks the counting-sheet layout, and the same rows and parameters
            // are fed to either layout.
            if (planilhaContagem)
                rpt = System.IO.Path.Combine(Util.PastaExecutavel, "RelatorioPlanilhaContagemEstoquePrateleira.rpt");
            else
                rpt = System.IO.Path.Combine(Util.PastaExecutavel, "RelatorioEstoquePrateleira.rpt");
            
            report = new ReportDocument();
            
            report.Load(rpt);
            report.FileName = rpt;

            List<EstoquePrateleira> listaRelatorio = new List<EstoquePrateleira>();

            foreach (var item in listaResumoEstoque)
            {
                // Each summary becomes one row of table 0. The transferred and current quantities
                // are the values read back from the database, and Ordem carries the shelf display
                // order.
                listaRelatorio.Add(new global::RenlaZa.Reports.Data.EstoquePrateleira()
                {
                    Ordem = item.OrdemExposicaoPrateleira,
                    Codigo = item.Produto.Id,
                    Descricao = item.Produto.Descricao,
                    QtdInicialTurno = item.QtdInicialTurno,
                    QtdTransferidaTurno = item.QtdTransferidaRecuperadaBDRelativa,
                    QtdVendidaTurno = item.QtdVendida,
                    QtdAtualTurno = item.QtdAtualRecuperadaBD,
                    QtdReposicao = item.QtdReposicao
                });
            }

            report.Database.Tables[0].SetDataSource(listaRelatorio);

            report.SetParameterValue("NomeEmpresa", Sistema.Registro.RazaoSocialOuNomeFantasia);
            // Falls back to a generic name when no coverage is set or its description is blank,
            // for example "Cobertura 3" for NumeroCobertura 3.
            report.SetParameterValue("NomeCobertura", (Sistema.Cobertura != null && !Util.IsNullOrTrimEmpty(Sistema.Cobertura.Descricao) ? Sistema.Cobertura.Descricao : "Cobertura " + Sistema.NumeroCobertura.ToString()));
            // Date, shift and PDV come from the last cash session, while the issue time is when
            // the report is built.
            report.SetParameterValue("DadosEmissao", String.Format("Data de Movimento: {0:dd/MM/yyyy}   Turno: {1}   PDV: {2}\r\nEmitido às {3:HH:mm}", Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno, Sistema.UltimoCaixa.NumeroPDV, DateTime.Now));

            this.crystalReportViewer.ShowRefreshButton = false;
            this.crystalReportViewer.ViewerCore.ReportSource = report;
            this.crystalReportViewer.Owner = this;
        }

    }
}
