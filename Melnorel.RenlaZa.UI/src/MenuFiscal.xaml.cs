/*
 * Builds the fiscal menu from system flags and hands it to the embedded TelaMenuFiscal control,
 * then runs whichever operation the user confirms. On OK, telaMenuFiscal_OKClick switches on the
 * selected item's Operacao. Most printer-bound cases first call prepararConexaoECFParaMenuFiscal,
 * which calls validarECF and is skipped entirely once ComunicacaoECF.DadosECFAtual is set. The
 * prompt helpers (pegarTipoLeituraMemoriaFiscal, opcoesLeituraMemoriaFiscal,
 * opcoesEspelhoArquivoMFD) collect the reading type, range and destination through
 * CacheDados.ComunicacaoUsuario. A failed connection or a cancel that the handler catches returns
 * early and leaves the window open, while a completed case closes it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Business;
using Bico = Melnorel.RenlaZa.Data.Bico;
using PreConta = Melnorel.RenlaZa.Data.PreConta;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    public partial class MenuFiscal : Melnorel.RenlaZa.UI.BaseWindow
    {
        /// <summary>
        /// Filled only in the constructor; the order of the Add calls is the order in which the
        /// items are handed to telaMenuFiscal.Opcoes.
        /// </summary>
        public List<TelaMenuFiscal.ItemMenuFiscal> listaMenuFiscal;

        /// <summary>
        /// Event wiring comes before the list is built, and the list is assigned to the control
        /// only at the end, so the control receives the finished set of items once. Which items
        /// appear depends on Sistema.VersaoClientePadraoNacional, the nozzle count from Bico,
        /// Sistema.ExistemFichasCadastradas and the Fiscal ER flags.
        /// </summary>
        public MenuFiscal()
        {
            this.InitializeComponent();

            // Insert code required on object creation below this point.
            telaMenuFiscal.BarraBotoesOKCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BarraBotoesOKCancelar_eventoCancelarClick);
            // OKClick is the single entry point for running an operation; the Cancel button only
            // closes the window.
            telaMenuFiscal.OKClick += new RoutedEventHandler(telaMenuFiscal_OKClick);

            // montar lista de menus
            listaMenuFiscal = new List<TelaMenuFiscal.ItemMenuFiscal>();
            #region Leitura X
            // LX and LMF are added unconditionally, ahead of every conditional entry.
            listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.LX, "LX", "Comandar a Leitura X"));
            #endregion

            #region Leitura da Memória Fiscal
            listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.LMF, "LMF", "Comandar a leitura da Memória Fiscal"));
            #endregion

            #region Arquivos PAF-ECF
            // Everything in this block is offered only to the national-standard client version.
            if (Sistema.VersaoClientePadraoNacional)
            {
                // Queried once and reused by both nozzle-dependent entries below (Encerrantes and
                // Abastecimentos Pendentes), so the count is read only once for this menu.
                int bicos = Business.Bico.ObterQuantidadeBicos(false);

                #region Arq. MF
                listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.ArqMF, "Arq. MF", "Gerar arquivo eletrônico no formato binário com dados extraídos da MF do ECF"));
                #endregion

                #region Arq. MFD
                listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.ArqMFD, "Arq. MFD", "Gerar arquivo eletrônico no formato binário com dados extraídos da MFD do ECF"));
                #endregion

                #region Arq. AC 17/04
                listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.ArqAC1704, "Arq. AC 17/04", "Gerar arquivo eletrônico da MF e MFD (TDM) conforme estabelecido no Ato COTEPE/ICMS 17/04 (item 5.1.2.3.2)"));
                #endregion

                #region Relatório de Encerrantes
                // Shown only when at least one nozzle exists; zero nozzles hides the entry.
                if (bicos > 0)
                    listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.RelatorioEncerrantes, "Relatório de Encerrantes", "Comandar impressão do Relatório Gerencial de Encerrantes"));
                #endregion

                #region Relatório de Transferência de Itens de Contas de Clientes
                // Requires registered customer records; without them the transfer report is not
                // offered.
                if (Sistema.ExistemFichasCadastradas)
                    listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.RelatorioTransferenciaConta, "Transf. Contas de Clientes", "Comandar impressão do Relatório Gerencial de transferências de itens entre as Contas de Clientes"));
                #endregion

                #region Impressão do Relatório gerencial de Identificação do PAF-ECF
                listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.IdentificacaoDoPAFECF, "Identificação do PAF-ECF", "Comandar impressão do Relatório Gerencial de Identificação do PAF-ECF"));
                #endregion

                #region Impressão do Relatório Gerencial de Abastecimento Pendentes
                // Same nozzle test as the Encerrantes entry, using the count read above.
                if (bicos > 0)
                    listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.AbastecimentosPendentes, "Abastecimentos Pendentes", "Impressão do Relatório Gerencial previsto no requisito XXXV do Ato Cotepe 06/08"));
                #endregion

                #region Geração do Arquivo Técnico de Produção
                listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.IndiceTecnicoProducao, "Tab. Índice Técnico Produção", "Geração de arquivo eletrônico descrevendo os insumos que compõe determinados produtos"));
                #endregion

                #region Impressão dos Parâmetros de Configuração PAF-ECF
                listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.ParametrosConfiguracao, "Parâmetros de Configuração", "Impressão do Relatório Gerencial contendo as configurações ativas no PAF-ECF"));
                #endregion

                #region Geração do Arquivo de Registros do PAF-ECF
                listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.RegistrosDoPAFECF, "Registros do PAF-ECF", "Gerar arquivo eletrônico contendo as informações previstas no Anexo IV do Ato Cotepe 09/13"));
                #endregion

                #region Impressão do Relatório Gerencial de Contas de Clientes Abertas
                // Needs both the Fiscal.ER0204PAFECF flag and registered customer records, on top
                // of the national version check around this block.
                if (Melnorel.RenlaZa.Business.Fiscal.ER0204PAFECF && Sistema.ExistemFichasCadastradas)
                    listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.ContasClientesAbertas, "Contas de Clientes Abertas", "Imprimir Relatório Gerencial com os dados das Contas de Clientes atualmente abertas"));
                #endregion
            }
            #endregion

            // Espelho MFD
            listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.EspelhoMFD, "Espelho MFD", "Gerar arquivo eletrônico da Memória de Fita Detalhe no formato de Espelho"));

            #region Novidades nacionais 1.0.20150930
            // Espelho MFD, just above, sits outside both version checks and is always listed; the
            // two tax-authority submission entries here are national-version only.
            if (Sistema.VersaoClientePadraoNacional)
            {
                // ER0201
                listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.ArquivoXmlPAFReducaoZ, "Envio ao FISCO-REDUÇÃO Z", "Enviar ao fisco o 'Arquivo com Informações da Redução Z do PAF-ECF', previsto no item 1 do Requisito LVIII"));
                
                // ER0202
                listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.ArquivoXmlPAFEstoqueMensal, "Envio ao FISCO-ESTOQUE", "Enviar ao fisco o 'Arquivo com Informações do Estoque Mensal do Estabelecimento', previsto no item 1 do Requisito LIX"));
            }
            #endregion

            #region Novidades nacionais - CPF/CNPJ
            // Depends only on Fiscal.ER0206PAFECF, not on the national version flag, so it can
            // appear on a non-national client.
            if (Fiscal.ER0206PAFECF)
            {
                // ER0206
                listaMenuFiscal.Add(new TelaMenuFiscal.ItemMenuFiscal(TelaMenuFiscal.OperacaoFiscal.ArquivoVendasIdentificadasPAFECF, "Vendas Identificadas pelo CPF/CNPJ", "Gerar arquivo eletrônico contendo as informações previstas no leiaute estabelecido no Anexo VI do Ato Cotepe 09/13"));
            }
            #endregion

            // Hands the completed list to the control, which displays it as the choices.
            telaMenuFiscal.Opcoes = listaMenuFiscal;
        }

        /// <summary>
        /// Cancel simply closes the window; no operation runs.
        /// </summary>
        private void BarraBotoesOKCancelar_eventoCancelarClick()
        {
            this.Close();
        }

        /// <summary>
        /// Each case ends in one of two ways: "return" leaves the window open after a cancel or a
        /// failed printer connection, and "break" falls through to Close. An Operacao with no
        /// matching case also reaches Close without doing anything.
        /// </summary>
        protected void telaMenuFiscal_OKClick(object sender, RoutedEventArgs e)
        {
            // The type test is exact, so only a TelaMenuFiscal.ItemMenuFiscal itself is accepted;
            // any other source, including a subclass, is ignored and the window stays open.
            if (e.OriginalSource.GetType() != typeof(TelaMenuFiscal.ItemMenuFiscal))
                return;

            switch (((TelaMenuFiscal.ItemMenuFiscal)e.OriginalSource).Operacao)
            {
                #region Leitura X
                case TelaMenuFiscal.OperacaoFiscal.LX:
                    // The first printer-bound case after startup does the full connect and
                    // validate; later calls return true at once because DadosECFAtual is already
                    // set.
                    if (!prepararConexaoECFParaMenuFiscal(true))
                        return;
                    List<ItemListaOpcoes> opcoesLeituraX = new List<ItemListaOpcoes>();
                    opcoesLeituraX.Add(new ItemListaOpcoes(1, "Gerar Arquivo"));
                    opcoesLeituraX.Add(new ItemListaOpcoes(2, "Imprimir"));
                    // Id 1 produces a file; any other Id, here only 2, goes to the printer branch.
                    RetornoComunicacaoUsuario retornoComunicacaoUsuario = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Leitura X", opcoesLeituraX, true, false, "Escolha uma opção:");

                    if (retornoComunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                        return;

                    if (((ItemListaOpcoes)retornoComunicacaoUsuario.Conteudo).Id == 1)
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando Leitura X em arquivo");
                        // The success flag of the file variant is not checked; the status message
                        // is hidden below in either case.
                        ComunicacaoECF.EmitirLeituraX(false);
                    }
                    else
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo Leitura X");
                        bool retorno = ComunicacaoECF.EmitirLeituraX(true);
                        // After a successful printed reading, the Encerrantes report is printed
                        // too, but only under the same national-version and nozzle-count
                        // conditions that control its own menu entry.
                        if (retorno && Sistema.VersaoClientePadraoNacional && Business.Bico.ObterQuantidadeBicos(false) > 0) Fiscal.ImprimirRelatorioGerencialControleEncerrantes();
                    }

                    // Hides the status overlay shown by whichever branch ran.
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    break;
                #endregion

                #region Leitura da Memória Fiscal
                case TelaMenuFiscal.OperacaoFiscal.LMF:
                    if (!prepararConexaoECFParaMenuFiscal(true))
                        return;
                    // Complete versus simplified is asked first; emitirLeituraMemoriaFiscal then
                    // asks for the range and the destination, and a null here means the user
                    // cancelled.
                    TiposLeituraMemoriaFiscal? tipoLeituraMemoriaFiscal = pegarTipoLeituraMemoriaFiscal();
                    if (!tipoLeituraMemoriaFiscal.HasValue)
                        return;

                    emitirLeituraMemoriaFiscal(tipoLeituraMemoriaFiscal.Value);
                    break;
                #endregion

                #region Espelho MFD
                case TelaMenuFiscal.OperacaoFiscal.EspelhoMFD:
                    if (!prepararConexaoECFParaMenuFiscal(true))
                        return;
                    // "true" only makes the prompts read "Espelho MFD"; null means the user
                    // cancelled a prompt.
                    RetornoSelecaoPeriodo retornoEspelho = opcoesEspelhoArquivoMFD(true);
                    if (retornoEspelho == null)
                        return;

                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando arquivo 'Espelho MFD'");
                    // The letter tells the generator how to read the bounds: "C" for a COO number
                    // range and "D" for a date range. If OpcaoIntervalo matches neither, the
                    // status is shown and hidden without generating anything.
                    if (retornoEspelho.OpcaoIntervalo == TiposRetornoOpcaoIntervalo.Cupom) Fiscal.GerarEspelhoMFD(retornoEspelho.NumeroInicial, retornoEspelho.NumeroFinal, "C");
                    else if (retornoEspelho.OpcaoIntervalo == TiposRetornoOpcaoIntervalo.Data) Fiscal.GerarEspelhoMFD(retornoEspelho.DataInicial, retornoEspelho.DataFinal, "D");
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                    break;
                #endregion

                #region Contas de Clientes Abertas
                case TelaMenuFiscal.OperacaoFiscal.ContasClientesAbertas:
                    // No printer connection is needed for this report. The data-access session is
                    // cleared and lazy loading is forced only for the duration of the call, then
                    // switched back off.
                    DAO.ForcarLimpezaSessaoAcessoBancoDados();
                    CacheDados.ForcarLazyLoad = true;
                    Business.PreConta.ImprimirRelatorioGerencialContasAbertas();
                    CacheDados.ForcarLazyLoad = false;
                    break;
                #endregion

                #region Arquivo MFD
                case TelaMenuFiscal.OperacaoFiscal.ArqMFD:
                    if (!prepararConexaoECFParaMenuFiscal(true))
                        return;
                    // Only a date period is offered here; the COO range choice exists for the
                    // mirror and AC 17/04 files only.
                    RetornoComunicacaoUsuario retornoArquivoMFD = CacheDados.ComunicacaoUsuario.SolicitarPeriodoData("Arquivo MFD", "Informe o período:");
                    if (retornoArquivoMFD.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                        return;

                    // On a non-cancel result, Conteudo is cast directly to RetornoSelecaoPeriodo,
                    // and only its dates are used.
                    RetornoSelecaoPeriodo periodo = (RetornoSelecaoPeriodo)retornoArquivoMFD.Conteudo;
                    Fiscal.GerarArquivoMFD_ECF(periodo.DataInicial, periodo.DataFinal, false);
                    break;
                #endregion

                #region Arquivo MF
                case TelaMenuFiscal.OperacaoFiscal.ArqMF:
                    if (!prepararConexaoECFParaMenuFiscal(true))
                        return;
                    // Takes no period from the user; the whole MF is requested.
                    Fiscal.GerarArquivoMF_ECF(false);
                    break;
                #endregion

                #region PAF-ECF - Impressão dos Parâmetros de Configuração PAF-ECF
                case TelaMenuFiscal.OperacaoFiscal.ParametrosConfiguracao:
                    if (!prepararConexaoECFParaMenuFiscal(true))
                        return;
                    Fiscal.ImprimirRelatorioGerencialParametrosConfiguracaoPAFECF();
                    break;
                #endregion

                #region PAF-ECF - Impressão do Relatório Gerencial de Abastecimento Pendentes
                case TelaMenuFiscal.OperacaoFiscal.AbastecimentosPendentes:
                    if (!prepararConexaoECFParaMenuFiscal(true))
                        return;
                    Fiscal.ImprimirRelatorioAbastecimentosPendentes();
                    break;
                #endregion

                #region PAF-ECF - Impressão do Relatório gerencial de Identificação do PAF-ECF
                case TelaMenuFiscal.OperacaoFiscal.IdentificacaoDoPAFECF:
                    if (!prepararConexaoECFParaMenuFiscal(true))
                        return;
                    Fiscal.ImprimirRelatorioGerencialIdentificacaoPAFECF();
                    break;
                #endregion

                #region PAF-ECF - Geração do Arquivo Técnico de Produção
                case TelaMenuFiscal.OperacaoFiscal.IndiceTecnicoProducao:
                    // Generated from local data without preparing the printer connection.
                    Fiscal.GerarArquivoIndiceTecnicoProducao();
                    break;
                #endregion

                #region PAF-ECF - Geração do Arquivo de Registros do PAF-ECF
                case TelaMenuFiscal.OperacaoFiscal.RegistrosDoPAFECF:
                    // Same session clear and lazy-load bracket as the open customer accounts
                    // report, here around file generation.
                    DAO.ForcarLimpezaSessaoAcessoBancoDados();
                    CacheDados.ForcarLazyLoad = true;
                    Fiscal.GerarArquivoRegistrosPAFECF(null);
                    CacheDados.ForcarLazyLoad = false;
                    break;
                #endregion

                #region Relatório de Encerrantes
                case TelaMenuFiscal.OperacaoFiscal.RelatorioEncerrantes:
                    if (!prepararConexaoECFParaMenuFiscal(true))
                        return;
                    Fiscal.ImprimirRelatorioGerencialControleEncerrantes();
                    break;
                #endregion

                #region Transferência de Itens de Contas de Clientes
                case TelaMenuFiscal.OperacaoFiscal.RelatorioTransferenciaConta:
                    if (!prepararConexaoECFParaMenuFiscal(true))
                        return;
                    Business.PreConta.ImprimirRelatorioGerencialTransferenciasItensEntreContas();
                    break;
                #endregion

                #region Arquivo AC 17/04
                case TelaMenuFiscal.OperacaoFiscal.ArqAC1704:
                    if (!prepararConexaoECFParaMenuFiscal(true))
                        return;

                    // "false" makes the prompts read "Arquivo MFD". Both range kinds are allowed,
                    // and the output is always binary.
                    RetornoSelecaoPeriodo retornoAC1704 = opcoesEspelhoArquivoMFD(false);
                    if (retornoAC1704 == null)
                        return;

                    // A date range passes "D" and a COO range passes "C", the same letters the
                    // mirror generator receives.
                    if (retornoAC1704.OpcaoIntervalo == TiposRetornoOpcaoIntervalo.Data)
                    {
                        Fiscal.GerarArquivoAtoCotepe1704(retornoAC1704.DataInicial, retornoAC1704.DataFinal, "D", TipoArquivoFiscal.Binario);
                    }
                    else if (retornoAC1704.OpcaoIntervalo == TiposRetornoOpcaoIntervalo.Cupom)
                    {
                        Fiscal.GerarArquivoAtoCotepe1704(retornoAC1704.NumeroInicial, retornoAC1704.NumeroFinal, "C", TipoArquivoFiscal.Binario);
                    }
                    break;
                #endregion

                #region Arquivo de Redução Z no Fisco
                case TelaMenuFiscal.OperacaoFiscal.ArquivoXmlPAFReducaoZ:
                    // Handled entirely by Fiscal.TratarPendenciaEnvioArquivoPAF without a printer
                    // connection; the estoque case below differs only in the XML file type.
                    Fiscal.TratarPendenciaEnvioArquivoPAF(true, true, TiposArquivoXmlPAF.ReducaoZPAF);
                    break;
                #endregion

                #region Arquivo de Estoque no Fisco
                case TelaMenuFiscal.OperacaoFiscal.ArquivoXmlPAFEstoqueMensal:
                    Fiscal.TratarPendenciaEnvioArquivoPAF(true, true, TiposArquivoXmlPAF.EstoqueMensalPAF);
                    break;
                #endregion

                #region Vendas Identificadas CPF/CNPJ
                case TelaMenuFiscal.OperacaoFiscal.ArquivoVendasIdentificadasPAFECF:
                    // Runs without a printer connection and without prompting here for a period.
                    Fiscal.GerarArquivoVendasIdentificadasCPFCNPJ();
                    break;
                #endregion
            }

            // Reached only after a case runs to its break or no case matches; every early return
            // skips this.
            this.Close();
        }

        /// <summary>
        /// The caller has already established the printer connection. A null from the range and
        /// destination prompts means a cancel, so nothing is emitted and no status message is
        /// shown.
        /// </summary>
        private void emitirLeituraMemoriaFiscal(TiposLeituraMemoriaFiscal pTipoLeituraMemoriaFiscal)
        {
            RetornoSelecaoPeriodo retorno = opcoesLeituraMemoriaFiscal();
            if (retorno == null)
                return;

            // true only for Completa; Simplificada sends false to the printer call.
            bool leituraMFCompleta = pTipoLeituraMemoriaFiscal == TiposLeituraMemoriaFiscal.Completa;

            // The destination picks the output, and the range kind picks the interval: a Reducao
            // choice is sent with the Coo interval type and the numeric bounds, and a Data choice
            // with the date bounds.
            if (retorno.OpcaoArquivo == TiposRetornoOpcaoArquivo.Arquivo)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando arquivo");
                if (retorno.OpcaoIntervalo == TiposRetornoOpcaoIntervalo.Reducao)
                    ComunicacaoECF.EmitirLeituraMemoriaFiscal(TiposSaidaLeituraMemoriaFiscal.Arquivo, TiposIntervaloLeituraMemoriaFiscal.Coo, leituraMFCompleta, retorno.NumeroInicial, retorno.NumeroFinal);
                else if (retorno.OpcaoIntervalo == TiposRetornoOpcaoIntervalo.Data)
                    ComunicacaoECF.EmitirLeituraMemoriaFiscal(TiposSaidaLeituraMemoriaFiscal.Arquivo, TiposIntervaloLeituraMemoriaFiscal.Data, leituraMFCompleta, retorno.DataInicial, retorno.DataFinal);
            }
            else if (retorno.OpcaoArquivo == TiposRetornoOpcaoArquivo.Impressora)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo");
                if (retorno.OpcaoIntervalo == TiposRetornoOpcaoIntervalo.Reducao)
                    ComunicacaoECF.EmitirLeituraMemoriaFiscal(TiposSaidaLeituraMemoriaFiscal.Impressora, TiposIntervaloLeituraMemoriaFiscal.Coo, leituraMFCompleta, retorno.NumeroInicial, retorno.NumeroFinal);
                else if (retorno.OpcaoIntervalo == TiposRetornoOpcaoIntervalo.Data)
                    ComunicacaoECF.EmitirLeituraMemoriaFiscal(TiposSaidaLeituraMemoriaFiscal.Impressora, TiposIntervaloLeituraMemoriaFiscal.Data, leituraMFCompleta, retorno.DataInicial, retorno.DataFinal);
            }
            // Runs whichever destination branch ran, including when no branch matched.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Two prompts in order, first the range (dates or Redução Z numbers) and then the
        /// destination (file or printer), combined into one RetornoSelecaoPeriodo. A cancel at the
        /// destination step yields null.
        /// </summary>
        private RetornoSelecaoPeriodo opcoesLeituraMemoriaFiscal()
        {
            #region Intervalo
            RetornoSelecaoPeriodo retorno = new RetornoSelecaoPeriodo();

            List<ItemListaOpcoes> opcoesLeituraX = new List<ItemListaOpcoes>();
            opcoesLeituraX.Add(new ItemListaOpcoes(1, "Intervalo de Datas"));
            opcoesLeituraX.Add(new ItemListaOpcoes(2, "Intervalo de Reduções"));
            // Ids 1 and 2 are cast straight to TiposRetornoOpcaoIntervalo below, so these Ids must
            // match that enum's values.
            RetornoComunicacaoUsuario retornoComunicacaoUsuario = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Escolha a opção:", opcoesLeituraX, true, false);

            if (retornoComunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                return retorno;

            // Only Data is tested explicitly; any other value takes the Redução Z branch, and that
            // branch sets OpcaoIntervalo to Reducao itself.
            TiposRetornoOpcaoIntervalo opcaoIntervalo = (TiposRetornoOpcaoIntervalo)((ItemListaOpcoes)retornoComunicacaoUsuario.Conteudo).Id;

            if (opcaoIntervalo == TiposRetornoOpcaoIntervalo.Data)
            {
                #region Data
                retornoComunicacaoUsuario = CacheDados.ComunicacaoUsuario.SolicitarPeriodoData("Leitura da Memória Fiscal", "Informe o período:");
                if (retornoComunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                    return retorno;

                retorno.OpcaoIntervalo = TiposRetornoOpcaoIntervalo.Data;
                // Only the dates are copied from the period dialog's result, so the number fields
                // keep their defaults on this path.
                retorno.DataInicial = ((RetornoSelecaoPeriodo)retornoComunicacaoUsuario.Conteudo).DataInicial;
                retorno.DataFinal = ((RetornoSelecaoPeriodo)retornoComunicacaoUsuario.Conteudo).DataFinal;
                #endregion
            }
            else
            {
                #region Numero
                // The Redução Z bounds pass 4 and 4 where the COO prompt in
                // opcoesEspelhoArquivoMFD passes 6 and 6.
                retornoComunicacaoUsuario = CacheDados.ComunicacaoUsuario.SolicitarPeriodoNumerico("Leitura da Memória Fiscal", "Informe o intervalo:",
                    "Redução Z inicial", "Redução Z final", 4, 4);
                if (retornoComunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                    return retorno;

                retorno.OpcaoIntervalo = TiposRetornoOpcaoIntervalo.Reducao;
                retorno.NumeroInicial = ((RetornoSelecaoPeriodo)retornoComunicacaoUsuario.Conteudo).NumeroInicial;
                retorno.NumeroFinal = ((RetornoSelecaoPeriodo)retornoComunicacaoUsuario.Conteudo).NumeroFinal;
                #endregion
            }

            #region Destino
            // Reuses the same list object for the destination prompt; Clear drops the range items
            // so only the two destination items are shown.
            opcoesLeituraX.Clear();
            opcoesLeituraX.Add(new ItemListaOpcoes(1, "Gerar Arquivo"));
            opcoesLeituraX.Add(new ItemListaOpcoes(2, "Imprimir"));
            retornoComunicacaoUsuario = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Escolha a opção:", opcoesLeituraX, true, false);

            if (retornoComunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
            {
                // null tells emitirLeituraMemoriaFiscal to return without emitting or showing any
                // status.
                retorno = null;
                return null;
            }

            // Id 1 or 2 is cast to TiposRetornoOpcaoArquivo; emitirLeituraMemoriaFiscal compares
            // the result with Arquivo and Impressora.
            retorno.OpcaoArquivo = (TiposRetornoOpcaoArquivo)((ItemListaOpcoes)retornoComunicacaoUsuario.Conteudo).Id;
            #endregion
            
            return retorno;
            #endregion
        }

        /// <summary>
        /// Shared by the MFD mirror and the AC 17/04 file. "espelho" only changes the prompt titles
        /// ("Espelho MFD" or "Arquivo MFD"). Any cancel returns null, and a numeric choice is
        /// tagged Cupom with COO bounds.
        /// </summary>
        private RetornoSelecaoPeriodo opcoesEspelhoArquivoMFD(bool espelho)
        {
            #region Intervalo
            RetornoSelecaoPeriodo retorno = new RetornoSelecaoPeriodo();

            List<ItemListaOpcoes> opcoesLeituraX = new List<ItemListaOpcoes>();
            opcoesLeituraX.Add(new ItemListaOpcoes(1, "Intervalo de Datas"));
            opcoesLeituraX.Add(new ItemListaOpcoes(2, "Intervalo de Cupons"));
            RetornoComunicacaoUsuario retornoComunicacaoUsuario = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Escolha a opção:", opcoesLeituraX, true, false);

            if (retornoComunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                return null;

            // As in the Memória Fiscal prompt, only Data is tested; every other Id is treated as a
            // COO range.
            TiposRetornoOpcaoIntervalo opcaoIntervalo = (TiposRetornoOpcaoIntervalo)((ItemListaOpcoes)retornoComunicacaoUsuario.Conteudo).Id;

            if (opcaoIntervalo == TiposRetornoOpcaoIntervalo.Data)
            {
                #region Data
                retornoComunicacaoUsuario = CacheDados.ComunicacaoUsuario.SolicitarPeriodoData((espelho ? "Espelho" : "Arquivo") + " MFD", "Informe o período:");
                if (retornoComunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                    return null;

                retorno.OpcaoIntervalo = TiposRetornoOpcaoIntervalo.Data;
                retorno.DataInicial = ((RetornoSelecaoPeriodo)retornoComunicacaoUsuario.Conteudo).DataInicial;
                retorno.DataFinal = ((RetornoSelecaoPeriodo)retornoComunicacaoUsuario.Conteudo).DataFinal;
                #endregion
            }
            else
            {
                #region Numero
                retornoComunicacaoUsuario = CacheDados.ComunicacaoUsuario.SolicitarPeriodoNumerico((espelho ? "Espelho" : "Arquivo") + " MFD", "Informe o intervalo:",
                    "COO inicial", "COO final", 6, 6);
                if (retornoComunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                    return null;

                // Tagged Cupom, which the callers turn into the "C" range letter.
                retorno.OpcaoIntervalo = TiposRetornoOpcaoIntervalo.Cupom;
                retorno.NumeroInicial = ((RetornoSelecaoPeriodo)retornoComunicacaoUsuario.Conteudo).NumeroInicial;
                retorno.NumeroFinal = ((RetornoSelecaoPeriodo)retornoComunicacaoUsuario.Conteudo).NumeroFinal;
                #endregion
            }

            return retorno;
            #endregion
        }

        /// <summary>
        /// Runs once per session in practice. If DadosECFAtual is already set it returns true
        /// immediately; otherwise it picks the manufacturer, runs validarECF, then reads the
        /// printer data and checks synchronisation. The flag only controls whether a manufacturer
        /// failure and a bad printer status are reported to the user.
        /// </summary>
        private bool prepararConexaoECFParaMenuFiscal(bool apresentarMensagemFalhaComunicacao)
        {
            if (ComunicacaoECF.DadosECFAtual != null)
                return true;

            #region Definir o fabricante do ECF
            string mensagem;
            // On failure, mensagem carries the reason, which is shown only when the caller asked
            // for failure messages.
            if (ComunicacaoECF.DefinirFabricanteECF(out mensagem))
            {
                #region Ligar evento de erro do ECF
                // The handler check keeps PDV.ComunicacaoECF_EventoErroECF from being attached a
                // second time when the handler is already present.
                if (!ComunicacaoECF.EventoErroECF_PossuiHandler)
                    ComunicacaoECF.EventoErroECF += PDV.ComunicacaoECF_EventoErroECF;
                #endregion
            }
            else
            {
                if (apresentarMensagemFalhaComunicacao)
                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Erro);

                return false;
            }
            #endregion

            #region Inicializar o ECF
            // The status overlay is hidden on the failure path before returning false, so no path
            // leaves it on screen.
            Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Inicializando ECF");
            if (!validarECF(apresentarMensagemFalhaComunicacao))
            {
                Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return false;
            }
            #endregion

            Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo dados do ECF");
            // Runs only after validation succeeds, then VerificarSincronismoDados runs against the
            // freshly read data.
            ComunicacaoECF.ObterDadosECF(false);
            ComunicacaoECF.VerificarSincronismoDados();

            Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return true;
        }

        /// <summary>
        /// Three checks in a fixed order, initialisation, printer status and authorisation, each
        /// stopping at the first failure. The progress window shown at the start is hidden on every
        /// exit path. It repeats the DadosECFAtual shortcut, so calling it on an already connected
        /// printer does nothing.
        /// </summary>
        private bool validarECF(bool apresentarMensagemFalhaComunicacao)
        {
            if (ComunicacaoECF.DadosECFAtual != null)
                return true;

            AguardarProgresso.Exibir(this, "Verificando impressora fiscal");

            #region Inicializar o ECF
            ResultadoMetodo resultado = ComunicacaoECF.InicializarECF();
            if (!resultado.Sucesso)
            {
                // An initialisation failure with a blank message returns false silently, whatever
                // the caller's flag.
                if (!Util.IsNullOrTrimEmpty(resultado.Mensagem))
                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Mensagem, TiposMensagem.Erro);

                AguardarProgresso.Ocultar();
                return false;
            }
            #endregion

            #region Verificar o status do ECF
            // The flag decides whether VerificarStatusECF reports the problem; the fixed text is
            // the message for a failed status.
            if (!ComunicacaoECF.VerificarStatusECF(apresentarMensagemFalhaComunicacao, "A opção selecionada não pode ser executada, pois há um problema com a impressora fiscal."))
            {
                AguardarProgresso.Ocultar();
                return false;
            }
            #endregion

            #region Validar a autorização da impressora fiscal
            string mensagem;
            // An authorisation failure is always reported, whatever the caller's flag.
            if (!Fiscal.ValidarAutorizacaoECFConectado(out mensagem))
            {
                AguardarProgresso.Ocultar();
                // The support line is appended to the reason returned by
                // ValidarAutorizacaoECFConectado, and the progress window is already hidden when
                // this message box appears.
                MessageBox.Show(mensagem += "\r\nEntre em contato com o suporte técnico.");
                return false;
            }
            #endregion

            AguardarProgresso.Ocultar();
            return true;
        }

        /// <summary>
        /// Gives the list keyboard focus as soon as the window opens, so the arrow keys and Enter
        /// work without a click.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            telaMenuFiscal.FocusDataGrid();
        }

        /// <summary>
        /// Enter with no modifier runs the OK button's click handler and is marked handled, so it
        /// goes no further. Every other key, and Enter with a modifier, goes to the button bar's
        /// shortcut handling.
        /// </summary>
        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return || e.Key == Key.Return) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Called with null event args, so the button's click handler runs without a real
                // routed event.
                telaMenuFiscal.BarraBotoesOKCancelar.buttonOK_Click(this, null);
                e.Handled = true;
            }

            else
                telaMenuFiscal.BarraBotoesOKCancelar.TratarTeclaAtalho(e);
        }

        /// <summary>
        /// null means the user cancelled, and the Memória Fiscal case then returns with the window
        /// still open. Id 1 maps to Completa and any other Id, here only 2, to Simplificada.
        /// </summary>
        private TiposLeituraMemoriaFiscal? pegarTipoLeituraMemoriaFiscal()
        {
            List<ItemListaOpcoes> opcoesLeituraX = new List<ItemListaOpcoes>();
            opcoesLeituraX.Add(new ItemListaOpcoes(1, "Leitura da Memória Fiscal Completa"));
            opcoesLeituraX.Add(new ItemListaOpcoes(2, "Leitura da Memória Fiscal Simplificada"));
            RetornoComunicacaoUsuario retornoComunicacaoUsuario = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Escolha a opção:", opcoesLeituraX, true, false);

            if (retornoComunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                return null;

            int opcaoSelecionada = ((ItemListaOpcoes)retornoComunicacaoUsuario.Conteudo).Id;
            if (opcaoSelecionada == 1)
                return TiposLeituraMemoriaFiscal.Completa;
            else
                return TiposLeituraMemoriaFiscal.Simplificada;
        }
    }
}
