/*
 * Builds one fixed-width fiscal text file per fiscal printer (ECF). The period is either the
 * single movement day of a just-received Z-report, or a range plus a stock mode that the user
 * picks in dialogs. Data that does not depend on the printer is loaded once into local caches on
 * the first ECF processed and reused for every later ECF: products, fuels, stock, nozzle
 * maintenance, fuelings, pre-accounts and, with ER0204PAFECF, NF-e/NFC-e sales. Sales, receipts,
 * payments and documents are loaded per ECF. A chain of validarHashCodeIdsTabela checks decides
 * whether the U1 company name is masked, and each later record recomputes GerarHashCodePAFECF on
 * its sources, turning spaces into '?' in one text field when a stored hash differs. Lines are
 * appended in a fixed order (U1, A2, P2, E2, E3, B2, C2, S2/S3, R01 to R07, then J1/J2) and
 * written by gerarArquivo into Util.PastaArquivosFiscais.
 */
using Melnorel.RenlaZa.Business.ArquivosFiscais;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data.Persistencia;

namespace Melnorel.RenlaZa.Business
{
  public partial class Fiscal
  {
    /// <summary>
    /// Single entry point for two paths. With rzGerada set there are no dialogs, one printer and
    /// one movement day. With rzGerada null the user is asked for a period and a stock mode, and
    /// every registered ECF is processed. The method returns without writing anything when the user
    /// cancels a dialog or no ECF exists. Each processed ECF produces its own file, and a printer
    /// with no data in its Z-report window is skipped.
    /// </summary>
    public static void GerarArquivoRegistrosPAFECF(ReducaoZ rzGerada)
    {
      #region Pegar informações de período e ECF

      // Both bounds are inclusive movement days and are handed unchanged to every period query
      // below, as well as to the R01 line and the file name.
      DateTime dataInicial, dataFinal;
      List<ECF> ecfs;
      // Becomes true only when the user picks the "Estoque parcial" option on the manual path; it
      // makes the E2 block show a selection grid before any stock line is written.
      Boolean apenasEstoqueParcial = false;
      // Stays true unless the special PAF-ECF 02.04 rule suppresses P2 and E2 for a second
      // Z-report on the same movement day.
      Boolean gerarRegistrosEstoqueProdutoCombustivel = true;

      //Se veio do recebimento da Redução-Z, pega as informações do próprio objeto.
      if (rzGerada != null)
      {
        // Both bounds take the Z-report's movement day, so every period query in the loop covers
        // exactly that one day.
        dataInicial = rzGerada.DataMovimento;
        dataFinal = rzGerada.DataMovimento;

        ECF ecfUtilizado = rzGerada.ECF;
        // Only the printer that issued the Z-report is processed here, so this path writes at most
        // one file. With the PAF-ECF 02.04 special feature active, the check that follows turns
        // off P2 and E2 when ECF.VerificarExistenciaOutraRZMesmoDiaMovimento finds another
        // Z-report for the same day. B2, C2, S2/S3 and the R records are still written in that
        // case.
        ecfs = new List<ECF> { ecfUtilizado };

        //Com a funcionalidade do PAF-ECF 02.04 ativada, os registros de mercadorias e de estoque só saem na primeira Redução-Z de cada dia de movimento do ECF
        if (ER0204PAFECF && VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.PAFECF_02_04))
          gerarRegistrosEstoqueProdutoCombustivel = !ECF.VerificarExistenciaOutraRZMesmoDiaMovimento(rzGerada);
      }
      else
      {
        //Solicita o período para geração.
        RetornoComunicacaoUsuario resultPeriodo = CacheDados.ComunicacaoUsuario.SolicitarPeriodoData("Período", "Período das Reduções Z para geração do arquivo fiscal.");
        // Cancelling the period dialog ends the method before any status is shown or any file is
        // written.
        if (resultPeriodo.Resultado != ResultadoOperacao.Confirmado)
          return;

        // The confirmed content is cast directly to RetornoSelecaoPeriodo, so a confirmed result
        // must carry that type or the cast throws.
        RetornoSelecaoPeriodo retorno = (RetornoSelecaoPeriodo)resultPeriodo.Conteudo;
        dataInicial = retorno.DataInicial;
        dataFinal = retorno.DataFinal;

        // Option ids matter: id 2 is tested below to turn on partial stock, and any other
        // confirmed choice means full stock.
        List<ItemListaOpcoes> opcoesEstoque = new List<ItemListaOpcoes>();
        opcoesEstoque.Add(new ItemListaOpcoes(1, "Estoque total"));
        opcoesEstoque.Add(new ItemListaOpcoes(2, "Estoque parcial"));
        RetornoComunicacaoUsuario resultado = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Dados de Estoque", opcoesEstoque, true, false);
        if (resultado.Resultado != ResultadoOperacao.Confirmado)
          return;

        // Partial stock changes only the E2 block, where a grid of every stock item lets the user
        // keep a subset before lines are written.
        apenasEstoqueParcial = (resultado.Conteudo as ItemListaOpcoes).Id == 2;

        //Todos os ECFs cadastrados.
        ecfs = DAO.RecuperarLista<ECF>();
        // With no printer registered the loop would have nothing to do, so the user is told and
        // the method returns.
        if (Util.IsNullOrEmpty(ecfs))
        {
          CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foram encontrados os dados de nenhum ECF no banco de dados", TiposMensagem.Informacao);
          return;
        }
      }

      #endregion Pegar informações de período e ECF

      // The status stays visible through the whole loop and is hidden after it, just before the
      // closing message.
      CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando arquivo 'Registros do PAF-ECF'");

      // The company loaded here feeds U1, P2, E2, B2, S2, S3, R01 and the J records. Its own hash
      // is checked only for R01.
      Empresa empresa = DAO.RecuperarUnico<Empresa>(Sistema.Sessao, (Int32)Sistema.Registro.IdEmpresa);

      // temArquivoGerado turns true once any ECF reaches the file-writing step. On the manual path
      // it decides whether the closing "no movement" message appears.
      Boolean temArquivoGerado = false;
      // Paths added here are listed one per line in the closing message.
      List<String> arquivosGerados = new List<String>();
      // Set after the first ECF fills the shared caches, so later ECFs reuse the same period-wide
      // lists instead of querying again.
      bool cacheDadosPreenchido = false;

      //Listas para ser preenchidas após verificar se existe informação nas RZs gerados
      #region Listas para ser preenchidas após verificar se existe informação nas RZs gerados

      List<ItemEstoqueParcial> cacheInformacoesEstoqueParcial = null;
      // These caches do not depend on the current printer, so filling them once is enough. Objects
      // inside them are changed in place (pending fuelings, sale ECF references), and later ECFs
      // see those changes.
      List<Venda> vendasNFeNFCePerModelo56Situ8E9E10Cache = null;
      // cacheProdutosPAFECF drives the P2 and E2 product rows, while cacheProdutosAtivosComT13 is
      // used only for the Produto id hash check.
      List<Produto> cacheProdutosPAFECF = null, cacheProdutosAtivosComT13 = null;
      List<Servico> cacheServicos = null;
      List<Combustivel> combustiveisVigentes = null;
      List<EstoqueProduto> cacheEstoqueProdutoAtual = null;
      List<EstoqueTanqueCombustivel> cacheEstoqueTanqueCombustivelAtual = null;

      // Only one pair of stock caches gets filled, as chosen by ER0204PAFECF: start-of-day tables
      // when it is on, current product and tank stock when it is off. Code further down treats the
      // null pair as empty.
      List<EstoqueProdutoInicioDia> cacheEstoqueProdutoInicioDia = null;
      List<EstoqueCombustivelInicioDia> cacheEstoqueCombustivelInicioDia = null;

      List<ManutencaoBico> bicosManutencoesPAFECF = null;
      List<FichaPreConta> fichasEmUsoCache = null;
      List<FichaPreConta> fichasUsoCache = null;
      List<PreConta> preContasCache = null;
      List<ItemPreConta> itensPreContasCache = null;
      List<AbastecimentoAutomacao> cacheAbastecimentosAutomacao = null;
      List<ItemVenda> cacheVendasAbastecimentosAutomacao = null;
      List<ItemVendaLancamentoManual> cacheVendasAbastPendenteLancManual = null;
      List<AbastecimentoPendente> cacheAbastecimentosPendentes = null;
      List<Combustivel> cacheCombustiveis = null;

      #endregion

      // Each iteration builds its own list of lines and writes its own file; only the caches
      // declared above carry over between iterations.
      foreach (ECF ecf in ecfs)
      {

        #region Recuperar as Reduções Z do período

        // Z-reports are fetched starting ten days before the period, and an ECF is skipped only
        // when this wider window is empty and no Z-report data was read in the last ten days.
        // Z-reports dated before dataInicial count only toward that decision; the next step drops
        // them.
        List<ReducaoZ> rzes = ReducaoZ.RecuperarListaReducaoZPorPeriodo(dataInicial.AddDays(-10), dataFinal, ecf.Id);
        if (Util.IsNullOrEmpty(rzes))
        {
          //Se não encontrou Reduções Z, verifica se existem dados de Reduções Z lidos nos últimos dez dias
          if (!ReducaoZ.VerificarExistenciaDadosReducoesZLidosUltimosDezDias(ecf.Id))
            continue;
        }

        // The kept Z-reports are ordered by printer user number, then Z counter, then restart
        // counter. This is the order in which R02 lines, and the R03 lines behind them, are
        // written.
        rzes = rzes.Where(r => r.DataMovimento >= dataInicial).OrderBy(r => r.NumeroUsuarioECF).ThenBy(r => r.ContadorReducaoZ).ThenBy(r => r.ContadorReinicioOperacao).ToList();

        #endregion

        #region Preencher dados iniciais do registro R01

        // The national ECF table, looked up by CodigoNacional, supplies the model text for the R
        // records. When there is no entry, the printer's own Modelo is used.
        TabelaNacionalCodigosECF tabelaNacional = TabelaNacionalCodigosECF.ObterDadosTabelaNacionalECFs(ecf.CodigoNacional);
        String arquivoModelo = tabelaNacional == null ? ecf.Modelo : tabelaNacional.DescricaoModeloTabela;
        // modelo is reassigned for every R record from arquivoModelo, with spaces swapped for '?'
        // whenever that record fails one of its hash checks.
        String modelo;

        #endregion Preencher dados iniciais do registro R01

        if (!cacheDadosPreenchido)
        {
          #region Preencher cache de informações que serão utilizadas nos registros seguintes
          // Full product properties are loaded because P2 and E2 print codes, descriptions and
          // units and also recompute product hashes.
          cacheProdutosPAFECF = Produto.RecuperarTodosPropriedadesCompletas("Id", false);
          cacheProdutosAtivosComT13 = DAO.RecuperarLista<Produto>("Id", null);
          cacheServicos = DAO.RecuperarLista<Servico>("Id", null);
          combustiveisVigentes = DAO.RecuperarLista<Combustivel>("Id", null);
          bicosManutencoesPAFECF = ManutencaoBico.RecuperarManutencoesBicoFiscal(dataInicial, dataFinal);
          fichasUsoCache = FichaPreConta.RecuperarFichasConsumoAberto();
          // Only sheets whose pre-account is saved (Id above 0) are kept, because S2 and S3 read
          // ficha.PreConta fields without further null checks.
          if (!Util.IsNullOrEmpty(fichasUsoCache))
            fichasUsoCache = fichasUsoCache.Where(f => f.PreConta != null && f.PreConta.Id > 0).ToList();
          // All sheets, pre-accounts and pre-account items are loaded here only to feed the id
          // hash checks before U1.
          fichasEmUsoCache = DAO.RecuperarLista<FichaPreConta>("Id", null);
          preContasCache = DAO.RecuperarLista<PreConta>("Id", null);
          itensPreContasCache = DAO.RecuperarLista<ItemPreConta>("Id", null);
          // All nozzles are loaded to derive the fuels currently in force, which become the fuel
          // rows of P2 and E2.
          List<Bico> todosBicos = Bico.RecuperarTodos(false, false, false, true, true);
          cacheCombustiveis = Combustivel.RecuperarCombustiveisVigentes(todosBicos, true);
          // Each pending fueling without a matching automation record gets one built from its own
          // data. Placeholder client or employee references with Id 0 are set to null, so they are
          // treated as absent.
          cacheAbastecimentosPendentes = Abastecimento.RecuperarListaAbastecimentosPendentesSemAbastecimentoAutomacaoCorrespondentePorPeriodo(dataInicial, dataFinal);
          if (!Util.IsNullOrEmpty(cacheAbastecimentosPendentes))
          {
            foreach (AbastecimentoPendente abastPendente in cacheAbastecimentosPendentes)
            {
              AbastecimentoAutomacao abastAutomacaoParaGeracaoArquivo = Abastecimento.ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(abastPendente);
              abastPendente.AbastecimentoAutomacao = abastAutomacaoParaGeracaoArquivo;

              if (abastPendente.ClienteConveniado != null && abastPendente.ClienteConveniado.Id == 0)
                abastPendente.ClienteConveniado = null;

              if (abastPendente.Funcionario != null && abastPendente.Funcionario.Id == 0)
                abastPendente.Funcionario = null;
            }
          }
          // The period's automation fuelings drive C2. The two lookups that follow give, for each
          // fueling, the fiscal sale item and the manual-sale item that consumed it.
          cacheAbastecimentosAutomacao = Abastecimento.RecuperarListaAbastecimentosAutomacaoPorPeriodo(dataInicial, dataFinal);
          cacheVendasAbastecimentosAutomacao = Abastecimento.RecuperarItemVendaComAbastecimentoAutomacao(cacheAbastecimentosAutomacao);
          cacheVendasAbastPendenteLancManual = Abastecimento.RecuperarItemVendaManualComAbastecimentoAutomacao(cacheAbastecimentosAutomacao);

          // ER0204PAFECF selects the stock source. When on, whole start-of-day tables are read
          // through NHibernate QueryOver. When off, current product stock is read through a
          // Criteria query, together with tank stock.
          if (ER0204PAFECF)
          {
            cacheEstoqueProdutoInicioDia = Sistema.Sessao.QueryOver<EstoqueProdutoInicioDia>().List().ToList();
            cacheEstoqueCombustivelInicioDia = Sistema.Sessao.QueryOver<EstoqueCombustivelInicioDia>().List().ToList();
          }
          else
          {
            ICriteria crEP = Sistema.Sessao.CreateCriteria<EstoqueProduto>();

            cacheEstoqueProdutoAtual = crEP.List<EstoqueProduto>().ToList();
            cacheEstoqueTanqueCombustivelAtual = EstoqueTanqueCombustivel.RecuperarEstoqueTanquesCombustiveis();
          }

          cacheDadosPreenchido = true;
        }
        #endregion

        //Recupera as vendas com NF-e e NFC-e do período
        if (vendasNFeNFCePerModelo56Situ8E9E10Cache == null)
        {
          // NF-e and NFC-e sales are not tied to one printer, so the list is cached once and added
          // to every ECF's sale list. When ER0204PAFECF is off, an empty list keeps the later
          // concatenation working.
          if (ER0204PAFECF)
          {
            vendasNFeNFCePerModelo56Situ8E9E10Cache = Venda.RecuperarVendasNFeNFCePorPeriodo(dataInicial, dataFinal);
            // Sorting by document number sets the order of these sales, which come before the
            // printer's own sales in the combined list.
            vendasNFeNFCePerModelo56Situ8E9E10Cache = vendasNFeNFCePerModelo56Situ8E9E10Cache.OrderBy(v => v.NumeroDocumentoFiscal).ToList();
          }
          else
          {
            vendasNFeNFCePerModelo56Situ8E9E10Cache = new List<Venda>();
          }
        }

        List<Venda> vendasECF;
        // The printer's sales are sorted by ECF user number and then CCF, which becomes the order
        // of the coupon R04 and R05 lines.
        vendasECF = Venda.RecuperarVendasPorPeriodoECF_ParaRegistrosPAFECF(dataInicial, dataFinal, ecf.Id);
        vendasECF = vendasECF.OrderBy(v => v.ECF.NumeroUsuario).ThenBy(v => v.NumeroCCF).ToList();

        List<Venda> vendasParaRegistrosPAFECF = new List<Venda>();
        vendasParaRegistrosPAFECF.AddRange(vendasNFeNFCePerModelo56Situ8E9E10Cache);
        vendasParaRegistrosPAFECF.AddRange(vendasECF);

        // Receipts, settlements, payment-method swaps and documents are loaded per ECF.
        // Manual-entry sales take only the period, so every printer gets the same list.
        List<Receita> receitasECF = Caixa.RecuperarReceitasPorPeriodoECF(dataInicial, dataFinal, ecf.Id);
        List<Quitacao> quitacoesECF = Quitacao.RecuperarQuitacoesPorPeriodoECF(dataInicial, dataFinal, ecf.Id);
        List<TrocaFormasPagamento> trocasFormasPagamentoECF = Pagamento.RecuperarTrocasFormasPgtoPorPeriodoECF(dataInicial, dataFinal, ecf.Id);
        List<VendaLancamentoManual> vendasLancManual = Venda.RecuperarVendasLancamentoManualPorPeriodoECF(dataInicial, dataFinal);
        List<DocumentoECF> documentos = ECF.RecuperarDocumentosECFPorPerido(dataInicial, dataFinal, ecf.Id);

        // Payments from every sale (NF-e/NFC-e included), receipt, settlement and swap are merged
        // into one list that feeds A2, R07 and the Pagamento hash check. Sorting by movement day,
        // then ECF payment description, then paid-document type fixes the R07 order.
        List<Pagamento> pagamentosECF = new List<Pagamento>();
        pagamentosECF.AddRange(vendasParaRegistrosPAFECF.SelectMany(v => v.Pagamentos));
        pagamentosECF.AddRange(receitasECF.SelectMany(r => r.Pagamentos));
        pagamentosECF.AddRange(quitacoesECF.SelectMany(q => q.Pagamentos));
        pagamentosECF.AddRange(trocasFormasPagamentoECF.SelectMany(q => q.Pagamentos));
        pagamentosECF = pagamentosECF.OrderBy(p => p.DataMovimentoECF).ThenBy(p => p.FormaPagamento.DescricaoECF).ThenBy(p => p.TipoDocumentoPago).ToList();

        List<LinhaArquivoFiscal> linhasArquivo = new List<LinhaArquivoFiscal>();
        Boolean valido = false;

        #region Teste se base de dados está igual para registros PAFECF

        // Each check runs only while all previous ones passed, so the first mismatch skips the
        // rest. One overload takes plain ids; the other takes the period, the printer and the
        // loaded objects. A null list is replaced by an empty one. The outcome only changes the
        // company name in U1.
        Boolean baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = true;

        if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
          baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(Produto), cacheProdutosAtivosComT13 == null ? new List<Int32>() : cacheProdutosAtivosComT13.Select(x => x.Id).ToList());

        if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
          baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(ReducaoZ), dataInicial, dataFinal, ecf, rzes == null ? new List<Object>() : rzes.Cast<Object>().ToList());

        if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
          baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(TotalizadorParcialReducaoZ), dataInicial, dataFinal, ecf, rzes == null ? new List<Object>() : rzes.SelectMany(r => r.TotalizadoresParciais).Cast<Object>().ToList());

        if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
          baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(Venda), dataInicial, dataFinal, ecf, vendasParaRegistrosPAFECF == null ? new List<Object>() : vendasParaRegistrosPAFECF.Cast<Object>().ToList());

        if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
          baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(ItemVenda), dataInicial, dataFinal, ecf, vendasParaRegistrosPAFECF == null ? new List<Object>() : vendasParaRegistrosPAFECF.SelectMany(v => v.Itens).Cast<Object>().ToList());

        // Manual-entry sales and their items are checked with a null printer because they are not
        // tied to one ECF. The same holds for nozzle maintenance, fuelings and pre-accounts below.
        if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
          baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(VendaLancamentoManual), dataInicial, dataFinal, null, vendasLancManual == null ? new List<Object>() : vendasLancManual.Cast<Object>().ToList());

        if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
          baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(ItemVendaLancamentoManual), dataInicial, dataFinal, null, vendasLancManual == null ? new List<Object>() : vendasLancManual.SelectMany(vlm => vlm.Itens).Cast<Object>().ToList());

        if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
          baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(DocumentoECF), dataInicial, dataFinal, ecf, documentos == null ? new List<Object>() : documentos.Cast<Object>().ToList());

        if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
          baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(Pagamento), dataInicial, dataFinal, ecf, pagamentosECF == null ? new List<Object>() : pagamentosECF.Cast<Object>().ToList());

        // The stock table checked follows the same ER0204PAFECF switch used when the caches were
        // filled, so only the filled list is compared.
        if (ER0204PAFECF)
        {
          if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
            baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(EstoqueProdutoInicioDia), cacheEstoqueProdutoInicioDia == null ? new List<Int32>() : cacheEstoqueProdutoInicioDia.Select(x => x.Id).ToList());

          if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
            baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(EstoqueCombustivelInicioDia), cacheEstoqueCombustivelInicioDia == null ? new List<Int32>() : cacheEstoqueCombustivelInicioDia.Select(x => x.Id).ToList());
        }
        else
        {
          if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
            baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(EstoqueProduto), cacheEstoqueProdutoAtual == null ? new List<Int32>() : cacheEstoqueProdutoAtual.Select(x => x.Id).ToList());
        }

        if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
          baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(ManutencaoBico), dataInicial, dataFinal, null, bicosManutencoesPAFECF == null ? new List<Object>() : bicosManutencoesPAFECF.Cast<Object>().ToList());

        if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
          baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(AbastecimentoAutomacao), dataInicial, dataFinal, null, cacheAbastecimentosAutomacao == null ? new List<Object>() : cacheAbastecimentosAutomacao.Cast<Object>().ToList());

        if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
          baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(FichaPreConta), fichasEmUsoCache == null ? new List<Int32>() : fichasEmUsoCache.Select(x => x.Id).ToList());

        if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
          baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(PreConta), dataInicial, dataFinal, null, preContasCache == null ? new List<Object>() : preContasCache.Cast<Object>().ToList());

        if (baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
          baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo = validarHashCodeIdsTabela(typeof(ItemPreConta), dataInicial, dataFinal, null, itensPreContasCache == null ? new List<Object>() : itensPreContasCache.Cast<Object>().ToList());

        #endregion


        #region Preencher linhas U1 e A2 com dados da empresa e registros de formas de pagamento

        // U1 is the first line of every file written, on both paths and whatever ER0204PAFECF
        // holds.
        var linhaArquivo01 = new LinhaArquivoFiscal();
        linhaArquivo01.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "U1"));
        linhaArquivo01.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, empresa.CNPJ));
        linhaArquivo01.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, empresa.InscricaoEstadual));
        linhaArquivo01.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, empresa.InscricaoMunicipal));
        // The legal name falls back to the trade name when blank, and to an empty string when both
        // are missing, so the Replace below never runs on null.
        String razaoSocial = Util.IsNullOrTrimEmpty(empresa.Nome) ? empresa.Fantasia : empresa.Nome;
        if (razaoSocial == null)
          razaoSocial = String.Empty;

        // A failed database check turns every space of the name into '?' and passes '?' instead of
        // ' ' as the field's last argument. For example, "POSTO CENTRAL" becomes "POSTO?CENTRAL".
        if (!baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo)
          razaoSocial = razaoSocial.Replace(' ', '?');

        linhaArquivo01.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, razaoSocial, baseDadosRegistrosPAFECFExatamenteIgualGeracaoArquivo ? ' ' : '?'));
        linhasArquivo.Add(linhaArquivo01);

        //Os registros a seguir só são gerados quando o arquivo não vem da Redução-Z ou quando a versão é a 02.04
        if (rzGerada == null || ER0204PAFECF)
        {
          List<Pagamento> pagamentos = new List<Pagamento>();
          // Payments of gauge-test sales (Afericao) are left out of A2. Payments with no sale or
          // an unsaved sale (Id 0) are kept.
          pagamentos.AddRange(pagamentosECF.Where(p => p.Venda == null || p.Venda.Id == 0 || p.Venda.TipoVenda != TiposVenda.Afericao));

          // Each manual-entry sale becomes a cash payment for its full total, dated by issue date.
          // Its hash is computed at once, so the check in the A2 loop counts it as valid.
          foreach (VendaLancamentoManual venda in vendasLancManual)
          {
            Pagamento pagamentoLancManual = new Pagamento();
            pagamentoLancManual.DataMovimentoECF = venda.DataEmissao;
            pagamentoLancManual.FormaPagamento = new FormaPagamento { Classe = ClassesFormaPagamento.Dinheiro, Descricao = "Dinheiro", DescricaoECF = "Dinheiro" };
            pagamentoLancManual.VendaLancamentoManual = venda;
            pagamentoLancManual.Valor = venda.ValorTotal;
            pagamentoLancManual.HashCodePAFECF = GerarHashCodePAFECF(pagamentoLancManual);
            pagamentos.Add(pagamentoLancManual);
          }

          // Payments are grouped by movement day, ECF payment description, card kind and
          // paid-document type. A saved TEF credit detail counts as credit, any other saved card
          // detail as debit, and no card detail as NaoUsadoTEF. For example, two credit payments
          // of 10.00 and 5.50 sharing day, description and document type give one A2 line.
          IEnumerable<List<Pagamento>> pagamentosAgrupados = pagamentos.GroupBy(p => new
          {
            DataMovimentoECF = p.DataMovimentoECF,
            DescricaoECFFormaPagamento = p.FormaPagamento.DescricaoECF,
            TipoPgtoCartao = p.DetalhePgtoCartao != null && p.DetalhePgtoCartao.Id > 0 ? (p.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.CartaoCredito ? TiposPagamentoTEF.CartaoCredito : TiposPagamentoTEF.CartaoDebito) : TiposPagamentoTEF.NaoUsadoTEF,
            TipoDocumento = p.TipoDocumentoPago
          }).Select(grupo => grupo.ToList());

          // Groups are sorted by their first payment's day, description and document type. An
          // empty grouping leaves an empty list, and then no A2 line is written.
          List<List<Pagamento>> pagamentosAgrupadosList = new List<List<Pagamento>>();
          if (!Util.IsNullOrEmpty(pagamentosAgrupados))
            pagamentosAgrupadosList = pagamentosAgrupados.OrderBy(x => x.First().DataMovimentoECF).ThenBy(x => x.First().FormaPagamento.DescricaoECF).ThenBy(x => x.First().TipoDocumentoPago).ToList();

          foreach (List<Pagamento> pgtos in pagamentosAgrupadosList)
          {
            // A group is valid only if every payment keeps its stored hash. When PafEcfGeral is
            // on, every saved payment method with a non-zero stored hash must also still match.
            // The first failure stops checking the rest of the group.
            valido = true;
            foreach (Pagamento p in pgtos)
            {
              if (p.HashCodePAFECF != GerarHashCodePAFECF(p))
              {
                valido = false;
                break;
              }
              if (p.FormaPagamento.Id > 0 && p.FormaPagamento.HashCodePAFECF != 0 && CacheDados.PafEcfGeral && p.FormaPagamento.HashCodePAFECF != GerarHashCodePAFECF(p.FormaPagamento))
              {
                valido = false;
                break;
              }
            }
            // The first payment's ECF description is printed, replaced by a fixed credit or debit
            // text for card payments. Because of that, all methods of one card kind under the same
            // key share a label.
            String formPagtoDescricao = pgtos[0].FormaPagamento.DescricaoECF;
            if (pgtos[0].DetalhePgtoCartao != null && pgtos[0].DetalhePgtoCartao.Id > 0)
            {
              if (pgtos[0].DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.CartaoCredito)
                formPagtoDescricao = "Cartão Crédito";
              else
                formPagtoDescricao = "Cartão Débito";
            }

            if (!valido)
              formPagtoDescricao = formPagtoDescricao.Replace(' ', '?');

            var linhaArquivo = new LinhaArquivoFiscal();
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "A2"));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, pgtos[0].DataMovimentoECF));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 25, formPagtoDescricao, valido ? ' ' : '?'));
            // Receipts map to "1", sales to "2" and settlements to "3". Any other paid-document
            // type keeps the default "1".
            String tipoDocumento = "1";
            switch (pgtos[0].TipoDocumentoPago)
            {
              case TiposDocumentoReferentePagamento.Receita: tipoDocumento = "1"; break;
              case TiposDocumentoReferentePagamento.Venda: tipoDocumento = "2"; break;
              case TiposDocumentoReferentePagamento.Quitacao: tipoDocumento = "3"; break;
            }
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, tipoDocumento));
            // The sum is rounded to cents before scaling by 100. For example, 10.004 plus 5.5
            // gives 15.504, then 15.5, so the field gets 1550.
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 12, Math.Round(Math.Round(pgtos.Sum(gp => gp.Valor), 2) * 100, 2)));
            linhasArquivo.Add(linhaArquivo);
          }

          #endregion Preencher linhas U1 e A2 com dados da empresa e registros de formas de pagamento

          // P2 and E2 are skipped only when the PAF-ECF 02.04 rule found a second Z-report on the
          // same day.
          if (gerarRegistrosEstoqueProdutoCombustivel)
          {
            #region Tabela de Mercadorias e Serviços (P2)

            Int32 numeroItem = 1;
            if (!Util.IsNullOrEmpty(cacheProdutosPAFECF))
            {
              // P2 lines follow a fixed order: products, then fuels, then services. Each line is
              // built by gerarLinhaRegistroP2TabelaMercadoriasServicos with the company CNPJ.
              foreach (Produto produto in cacheProdutosPAFECF)
              {
                var linhaArquivo = gerarLinhaRegistroP2TabelaMercadoriasServicos(TiposEntidadeItemVenda.Produto, produto, empresa.CNPJ, numeroItem);
                linhasArquivo.Add(linhaArquivo);
              }
            }

            if (!Util.IsNullOrEmpty(cacheCombustiveis))
            {
              foreach (Combustivel combustivel in cacheCombustiveis)
              {
                var linhaArquivo = gerarLinhaRegistroP2TabelaMercadoriasServicos(TiposEntidadeItemVenda.Combustivel, combustivel, empresa.CNPJ, numeroItem);
                linhasArquivo.Add(linhaArquivo);
              }
            }

            if (!Util.IsNullOrEmpty(cacheServicos))
            {
              foreach (Servico servico in cacheServicos)
              {
                var linhaArquivo = gerarLinhaRegistroP2TabelaMercadoriasServicos(TiposEntidadeItemVenda.Servico, servico, empresa.CNPJ, numeroItem);
                linhasArquivo.Add(linhaArquivo);
              }
            }

            #endregion Tabela de Mercadorias e Serviços

            #region Preencher linha E2 com registros de estoque

            #region Preencher lista de itens de estoque parcial se ainda não foram preenchidas

            // The stock item list is built once per run and reused by every later ECF, including a
            // partial selection, so the grid appears at most once.
            if (cacheInformacoesEstoqueParcial == null)
            {
              cacheInformacoesEstoqueParcial = new List<ItemEstoqueParcial>();

              if (cacheProdutosPAFECF != null)
              {
                foreach (Produto produto in cacheProdutosPAFECF)
                {
                  // Under 02.04 each product takes its start-of-day stock row. A product without
                  // one gets a zero-quantity row whose hash is computed on the spot, so it prints
                  // as valid.
                  if (ER0204PAFECF)
                  {
                    EstoqueProdutoInicioDia estoqueProduto = null;
                    if (cacheEstoqueProdutoInicioDia != null)
                      estoqueProduto = cacheEstoqueProdutoInicioDia.FirstOrDefault(e => e.Produto.Id == produto.Id);

                    if (estoqueProduto == null)
                    {
                      estoqueProduto = new EstoqueProdutoInicioDia { Produto = produto, Quantidade = 0 };
                      estoqueProduto.HashCodePAFECF = GerarHashCodePAFECF(estoqueProduto);
                    }

                    cacheInformacoesEstoqueParcial.Add(new ItemEstoqueParcial { EstoqueProdutoInicioDia = estoqueProduto });
                  }
                  else
                  {
                    // Without 02.04 the current stock row is used the same way, with a fresh
                    // zero-quantity row for products that have no stock record.
                    EstoqueProduto estoqueProduto = null;
                    if (cacheEstoqueProdutoAtual != null)
                      estoqueProduto = cacheEstoqueProdutoAtual.FirstOrDefault(e => e.Produto.Id == produto.Id);

                    if (estoqueProduto == null)
                    {
                      estoqueProduto = new EstoqueProduto { Produto = produto, Quantidade = 0 };
                      estoqueProduto.HashCodePAFECF = GerarHashCodePAFECF(estoqueProduto);
                    }

                    cacheInformacoesEstoqueParcial.Add(new ItemEstoqueParcial { EstoqueProdutoAtual = estoqueProduto });
                  }
                }
              }

              if (cacheCombustiveis != null)
              {
                // When current tank stock is used, pending fuelings made after each fuel's last
                // physical measurement are summed per fuel id.
                Dictionary<Int32, Double> somaQtdAbastecimentosPorCombustivel = null;
                if (!ER0204PAFECF)
                  somaQtdAbastecimentosPorCombustivel = Abastecimento.ObterSomaQtdAbastecimentosPendentesRealizadosAposUltimaMedicaoFisicaPorCombustivel();

                foreach (Combustivel c in cacheCombustiveis)
                {
                  Double qtdTotal = 0;
                  Boolean itemPossuiHashCodeValido = true;

                  // Under 02.04 the fuel's start-of-day row is taken, or a zero row with a fresh
                  // hash when none exists.
                  if (ER0204PAFECF)
                  {
                    EstoqueCombustivelInicioDia estoqueCombustivelInicioDia = null;
                    if (cacheEstoqueCombustivelInicioDia != null)
                      estoqueCombustivelInicioDia = cacheEstoqueCombustivelInicioDia.FirstOrDefault(e => e.Combustivel.Id == c.Id);

                    if (estoqueCombustivelInicioDia == null)
                    {
                      estoqueCombustivelInicioDia = new EstoqueCombustivelInicioDia { Combustivel = c, Quantidade = 0 };
                      estoqueCombustivelInicioDia.HashCodePAFECF = GerarHashCodePAFECF(estoqueCombustivelInicioDia);
                    }

                    cacheInformacoesEstoqueParcial.Add(new ItemEstoqueParcial { EstoqueCombustivelInicioDia = estoqueCombustivelInicioDia });
                  }
                  else
                  {
                    // The fuel's tank quantities are added up, with rounding to three decimals
                    // after each addition.
                    if (cacheEstoqueTanqueCombustivelAtual != null)
                    {
                      foreach (EstoqueTanqueCombustivel e in cacheEstoqueTanqueCombustivelAtual)
                      {
                        if (e.IdCombustivel == c.Id && e.IdCombustivel == c.Id)
                        {
                          qtdTotal = Math.Round(qtdTotal + e.Quantidade, 3);
                        }
                      }
                    }

                    //Subtrai a quantidade dos abastecimentos pendentes realizados após a última medição física do combustível
                    Double qtdFiscalConsiderouEntradaCombustivelAposMedicaoFisica = 0;
                    if (somaQtdAbastecimentosPorCombustivel != null && somaQtdAbastecimentosPorCombustivel.ContainsKey(c.Id))
                      qtdFiscalConsiderouEntradaCombustivelAposMedicaoFisica = somaQtdAbastecimentosPorCombustivel[c.Id];

                    // The real quantity is the tank total minus the pending fuelings after the
                    // last measurement. For example, tanks of 1000.5 and 250.25 give 1250.75, and
                    // with 30.1 pending the result is 1220.65.
                    Double qtdReal = Math.Round(qtdTotal - qtdFiscalConsiderouEntradaCombustivelAposMedicaoFisica, 3);

                    EstoqueSumarizadoCombustivel eq = new EstoqueSumarizadoCombustivel { Combustivel = c, Quantidade = qtdReal };
                    // The summary row is flagged valid here, so for current fuel stock only the
                    // fuel's own hash decides the E2 marker.
                    eq.HashCodeValido = itemPossuiHashCodeValido;
                    cacheInformacoesEstoqueParcial.Add(new ItemEstoqueParcial { EstoqueCombustivelAtual = eq });
                  }
                }
              }

              // The grid lists every item by code and description, and confirming replaces the
              // list with the chosen items. Cancelling, or confirming with nothing chosen, ends
              // the method. This runs on the first ECF processed, so no file has been written yet.
              if (apenasEstoqueParcial)
              {
                List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
                colunas.Add(new ColunaGridSelecao { Descricao = "Código", TipoCampo = TiposCampoPesquisa.Inteiro, Propriedade = "Codigo" });
                colunas.Add(new ColunaGridSelecao { Descricao = "Descrição", TipoCampo = TiposCampoPesquisa.Texto, Propriedade = "Descricao" });
                RetornoComunicacaoUsuario resultado = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa("Estoque Parcial", colunas, cacheInformacoesEstoqueParcial, "Selecione os produtos e combustíveis para a geração do arquivo", 1, true, null);

                if (resultado.Resultado != ResultadoOperacao.Confirmado)
                  return;

                cacheInformacoesEstoqueParcial = (resultado.Conteudo as IList<Object>).Cast<ItemEstoqueParcial>().ToList();
                if (Util.IsNullOrEmpty(cacheInformacoesEstoqueParcial))
                {
                  CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum produto ou combustível foi selecionado");
                  return;
                }

                // The status text is shown again after the grid closes.
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando arquivo 'Registros do PAF-ECF'");
              }
            }
            #endregion Preencher lista de itens de estoque parcial se ainda não foram preenchidas

            if (!Util.IsNullOrEmpty(cacheInformacoesEstoqueParcial))
            {
              // Items are ordered by PropriedadeParaOrdenacao. Each item holds one of four stock
              // kinds, and an item holding none is skipped by the continue below.
              foreach (ItemEstoqueParcial itemInformacoesEstoque in cacheInformacoesEstoqueParcial.OrderBy(i => i.PropriedadeParaOrdenacao))
              {
                String unidadeEstoqueParcial = String.Empty;
                Double qtdEstoqueParcial = 0;
                valido = false;
                // For every kind the unit and quantity are read first. valido then requires the
                // stock row's hash, and after it the product's or fuel's hash, to match.
                if (itemInformacoesEstoque.EstoqueProdutoAtual != null)
                {
                  unidadeEstoqueParcial = itemInformacoesEstoque.EstoqueProdutoAtual.Produto.SiglaUnidadeMedida;
                  qtdEstoqueParcial = itemInformacoesEstoque.EstoqueProdutoAtual.Quantidade;
                  valido = GerarHashCodePAFECF(itemInformacoesEstoque.EstoqueProdutoAtual) == itemInformacoesEstoque.EstoqueProdutoAtual.HashCodePAFECF;
                  if (valido)
                    valido = GerarHashCodePAFECF(itemInformacoesEstoque.EstoqueProdutoAtual.Produto) == itemInformacoesEstoque.EstoqueProdutoAtual.Produto.HashCodePAFECF;
                }
                else if (itemInformacoesEstoque.EstoqueCombustivelAtual != null)
                {
                  unidadeEstoqueParcial = itemInformacoesEstoque.EstoqueCombustivelAtual.Combustivel.Tipo.SiglaUnidadeMedida;
                  qtdEstoqueParcial = itemInformacoesEstoque.EstoqueCombustivelAtual.Quantidade;
                  valido = itemInformacoesEstoque.EstoqueCombustivelAtual.HashCodeValido;
                  if (valido)
                    valido = GerarHashCodePAFECF(itemInformacoesEstoque.EstoqueCombustivelAtual.Combustivel) == itemInformacoesEstoque.EstoqueCombustivelAtual.Combustivel.HashCodePAFECF;
                }
                else if (itemInformacoesEstoque.EstoqueProdutoInicioDia != null)
                {
                  unidadeEstoqueParcial = itemInformacoesEstoque.EstoqueProdutoInicioDia.Produto.SiglaUnidadeMedida;
                  qtdEstoqueParcial = itemInformacoesEstoque.EstoqueProdutoInicioDia.Quantidade;
                  valido = GerarHashCodePAFECF(itemInformacoesEstoque.EstoqueProdutoInicioDia) == itemInformacoesEstoque.EstoqueProdutoInicioDia.HashCodePAFECF;
                  if (valido)
                    valido = GerarHashCodePAFECF(itemInformacoesEstoque.EstoqueProdutoInicioDia.Produto) == itemInformacoesEstoque.EstoqueProdutoInicioDia.Produto.HashCodePAFECF;
                }
                else if (itemInformacoesEstoque.EstoqueCombustivelInicioDia != null)
                {
                  unidadeEstoqueParcial = itemInformacoesEstoque.EstoqueCombustivelInicioDia.Combustivel.Tipo.SiglaUnidadeMedida;
                  qtdEstoqueParcial = itemInformacoesEstoque.EstoqueCombustivelInicioDia.Quantidade;
                  valido = GerarHashCodePAFECF(itemInformacoesEstoque.EstoqueCombustivelInicioDia) == itemInformacoesEstoque.EstoqueCombustivelInicioDia.HashCodePAFECF;
                  if (valido)
                    valido = GerarHashCodePAFECF(itemInformacoesEstoque.EstoqueCombustivelInicioDia.Combustivel) == itemInformacoesEstoque.EstoqueCombustivelInicioDia.Combustivel.HashCodePAFECF;
                }
                else
                  continue;

                // In E2 only the unit field carries the '?' marker when a check fails.
                if (!valido)
                  unidadeEstoqueParcial = unidadeEstoqueParcial.Replace(' ', '?');

                var linhaEstoque = new LinhaArquivoFiscal();
                linhaEstoque.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "E2"));
                linhaEstoque.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, empresa.CNPJ));
                linhaEstoque.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, itemInformacoesEstoque.Codigo));
                linhaEstoque.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, itemInformacoesEstoque.Descricao));
                // The sign goes into its own one-character field as "+" or "-". The quantity is
                // scaled by 1000 and rounded to whole units: 45.678 gives 45678, and -2.5 gives
                // "-" with -2500 passed as the value.
                linhaEstoque.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 6, unidadeEstoqueParcial, valido ? ' ' : '?'));

                //Sinalizador de quantidade positivo ou negativo no estoque
                if (qtdEstoqueParcial < 0)
                  linhaEstoque.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "-"));
                else
                  linhaEstoque.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "+"));

                //A quantidade deve vir multiplicada em 1000
                linhaEstoque.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, Math.Round(qtdEstoqueParcial * 1000, 0)));
                linhasArquivo.Add(linhaEstoque);
              }
            }

            #endregion Preencher linha E2 com registros de estoque
          }

          #region Preencher linha E3 com registros do ECF que atualizou o estoque

          // E3 identifies the printer that last updated stock, plus the start time of its day.
          // valido2 starts true and drops only on a hash mismatch.
          ECF ecfDoDiaAtual = null;
          DateTime dataHoraInicialDia = DateTime.MinValue;
          String informacaoECFAtualizacaoEstoque = null;
          Boolean caiuNoLeiaSatDadosMapsEsperados = false;
          Boolean valido2 = true;
          if (ER0204PAFECF)
          {
            // Under 02.04 this data comes from a '|'-separated system setting instead of from
            // fiscal documents.
            informacaoECFAtualizacaoEstoque = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.RegistroIDUltimoEcfDocumentoAtualizacaoEstoque);
            if (!Util.IsNullOrTrimEmpty(informacaoECFAtualizacaoEstoque))
            {
              // Three parts mean a date and an ECF id. Any other count marks the setting as
              // carrying the printer data itself, which is read in the E3 block further down.
              String[] separa = informacaoECFAtualizacaoEstoque.Split('|');

              // Com 3 parâmetros a informação contém a data e o Id do ECF
              if (separa.Length == 3)
              {
                #region Se existir um ECFDocumentoAtualizacaoEstoque válido, preencher informações em cache a seguir

                String data = separa[0];
                int idECFDocumentoAtualizacaoEstoque = Util.ToInt32(separa[1]);
                // A null format provider applies the current culture. If the date fails to parse,
                // ecfDoDiaAtual stays null and no E3 line is written.
                if (DateTime.TryParseExact(data, "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out dataHoraInicialDia))
                {
                  ecfDoDiaAtual = Sistema.Sessao.QueryOver<ECF>().Where(e => e.Id == idECFDocumentoAtualizacaoEstoque).SingleOrDefault();
                }
                #endregion Se existir um ECFDocumentoAtualizacaoEstoque válido, preencher informações em cache a seguir
              }
              else
              {
                // Caso contrário, os dados do ECF são lidos diretamente da informação gravada
                caiuNoLeiaSatDadosMapsEsperados = true;
              }
            }
          }
          else
          {
            // Without 02.04 the first document of the current day is used. A sale supplies its ECF
            // operation start time, and any other DocumentoECF supplies its closing time. The
            // document's hash feeds valido2 before its printer is loaded.
            var result = ECF.ObterPrimeiroDocumentoDiaAtual();
            if (result != null)
            {
              if (result is Venda)
              {
                Venda v = result as Venda;
                dataHoraInicialDia = v.DataHoraInicioOperacaoECF;

                if (valido2)
                  valido2 = v.HashCodePAFECF == GerarHashCodePAFECF(v);

                ecfDoDiaAtual = DAO.RecuperarUnico<ECF>(v.ECF.Id);
              }
              else
              {
                DocumentoECF v = result as DocumentoECF;
                dataHoraInicialDia = v.DataHoraEncerramentoDocumento;

                if (valido2)
                  valido2 = v.HashCodePAFECF == GerarHashCodePAFECF(v);

                ecfDoDiaAtual = DAO.RecuperarUnico<ECF>(v.ECF.Id);
              }
            }
          }

          // E3 is written when a printer was found or the setting carries inline data; otherwise
          // it is left out of the file.
          if ((ecfDoDiaAtual != null) || (caiuNoLeiaSatDadosMapsEsperados == true))
          {
            if (caiuNoLeiaSatDadosMapsEsperados)
            {
              // Inline layout read by position: date, serial, MF indicator, type, manufacturer and
              // model.
              String[] separa = informacaoECFAtualizacaoEstoque.Split('|');
              String data = separa[0];
              String serialEcf = separa[1];
              String indicadorMFEcf = separa[2];
              String tipoEcf = separa[3];
              String nomeFabricanteEcf = separa[4];
              String modeloEcf = separa[5];

              // The parse result is not tested. On failure, TryParseExact leaves DateTime.MinValue
              // in dataHoraInicialDia, and that value is printed.
              DateTime.TryParseExact(data, "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out dataHoraInicialDia);

              var linhaArquivoMapResumo = new LinhaArquivoFiscal();

              //Montando Layout
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "E3"));
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, serialEcf));
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (indicadorMFEcf ?? "").Trim()));
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 7, tipoEcf));
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, nomeFabricanteEcf));
              // In the inline form the model is printed as stored. valido2 is never lowered on
              // this path, so the filler stays ' '.
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, modeloEcf, valido2 ? ' ' : '?'));
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, dataHoraInicialDia));
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, dataHoraInicialDia));

              linhasArquivo.Add(linhaArquivoMapResumo);

            }
            else
            {
              // The printer's own hash joins the document hash. Either one failing turns the
              // spaces of the model into '?'.
              if (valido2)
                valido2 = ecfDoDiaAtual.HashCodePAFECF == GerarHashCodePAFECF(ecfDoDiaAtual);

              TabelaNacionalCodigosECF ecfTabelaN = TabelaNacionalCodigosECF.ObterDadosTabelaNacionalECFs(ecfDoDiaAtual.CodigoNacional);

              var linhaArquivoMapResumo = new LinhaArquivoFiscal();

              // The model text again prefers the national table description over the printer's
              // Modelo.
              String modeloEcf = ecfTabelaN == null ? ecfDoDiaAtual.Modelo : ecfTabelaN.DescricaoModeloTabela;

              if (!valido2)
                modeloEcf = modeloEcf.Replace(' ', '?');

              //Montando Layout
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "E3"));
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecfDoDiaAtual.NumeroSerie));
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (ecfDoDiaAtual.IndicadorMFAdicional ?? "").Trim()));
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 7, ecfDoDiaAtual.Tipo));
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecfDoDiaAtual.NomeFabricante));
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, modeloEcf, valido2 ? ' ' : '?'));
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, dataHoraInicialDia));
              linhaArquivoMapResumo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, dataHoraInicialDia));

              linhasArquivo.Add(linhaArquivoMapResumo);

            }
          }
          #endregion

          #region Preencher linha B2 com registros de Manutenções em Bicos

          // Maintenances are ordered by time, then by pump point read as an integer, then by
          // nozzle id.
          List<ManutencaoBico> manutencoesBicos = bicosManutencoesPAFECF.
            OrderBy(m => m.DataHora).
            ThenBy(m => Util.ToInt32(m.Bico.AutomacaoPonto)).
            ThenBy(m => m.Bico.Id).ToList();

          foreach (ManutencaoBico manut in manutencoesBicos)
          {
            // Each maintenance is judged only on its own hash. A null reason becomes empty before
            // the '?' replacement.
            valido = true;

            if (valido)
              valido = manut.HashCodePAFECF == GerarHashCodePAFECF(manut);

            String motivoManut = manut.Motivo;
            if (!valido)
              motivoManut = (motivoManut ?? String.Empty).Replace(' ', '?');

            var linhaArquivo = new LinhaArquivoFiscal();
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "B2"));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, empresa.CNPJ));
            // The two three-character fields receive the pump point converted to an integer and
            // the nozzle id.
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, Util.ToInt32(manut.Bico.AutomacaoPonto)));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, manut.Bico.Id));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, manut.DataHora));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, manut.DataHora));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, motivoManut, valido ? ' ' : '?'));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, manut.CNPJ_Empresa));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, manut.CPF_Tecnico));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 15, manut.NumeroLacreRemovido));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 15, manut.NumeroLacreAplicado));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 15, manut.EncerranteAnterior));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 15, manut.EncerrantePosterior));

            linhasArquivo.Add(linhaArquivo);
          }

          #endregion Preencher linha B2 com registros de Manutenções em Bicos

          #region Preencher linha C2 com registros de abastecimentos de automação

          // C2 lines come only from automation fuelings. Each is wrapped in AbastecimentoGenerico
          // and ordered by pump, nozzle and starting totalizer.
          List<AbastecimentoGenerico> abastecimentosGenericos = new List<AbastecimentoGenerico>();

          cacheAbastecimentosAutomacao.ForEach(aa => abastecimentosGenericos.Add(new AbastecimentoGenerico(aa)));

          // Full ECF objects for sales are loaded once per id for this file, so many fuelings sold
          // on one printer cost a single query.
          Dictionary<Int32, ECF> cacheKeyValueEcfsDeVendas = new Dictionary<Int32, ECF>();
          foreach (AbastecimentoGenerico abastecimento in abastecimentosGenericos.OrderBy(a => a.NumeroBomba).ThenBy(a => a.NumeroBico).ThenBy(a => a.EncerranteInicial))
          {
            ItemVenda itemVendaAbastecimento = null;
            ItemVendaLancamentoManual itemVendaLancAbastecimentoManual = null;
            // For each fueling, the first matching fiscal sale item and manual-sale item are
            // looked up by the automation record's id. Either one may be null.
            if (abastecimento.AbastecimentoAutomacao != null)
            {
              if (!Util.IsNullOrEmpty(cacheVendasAbastecimentosAutomacao))
                itemVendaAbastecimento = cacheVendasAbastecimentosAutomacao.FirstOrDefault(i => i.AbastecimentoAutomacao.Id == abastecimento.AbastecimentoAutomacao.Id);

              if (!Util.IsNullOrEmpty(cacheVendasAbastPendenteLancManual))
                itemVendaLancAbastecimentoManual = cacheVendasAbastPendenteLancManual.FirstOrDefault(i => i.Abastecimento.Id == abastecimento.AbastecimentoAutomacao.Id);
            }

            // Caso a venda aponte para outro ECF, carrega os dados completos desse ECF antes de criar o registro C2
            if (abastecimento.Situacao == SituacoesAbastecimentoAutomacao.Vinculado
                && itemVendaAbastecimento != null
                && itemVendaAbastecimento.Venda != null
                && itemVendaAbastecimento.Venda.ECF != null
                && itemVendaAbastecimento.Venda.ECF.Id > 0)
            {
              // A linked fueling whose sale points to a saved ECF has that sale's ECF replaced by
              // the fully loaded object before the C2 line is built. The replacement stays on the
              // cached item for later ECFs.
              if (!cacheKeyValueEcfsDeVendas.ContainsKey(itemVendaAbastecimento.Venda.ECF.Id))
                cacheKeyValueEcfsDeVendas.Add(itemVendaAbastecimento.Venda.ECF.Id, DAO.RecuperarUnico<ECF>(itemVendaAbastecimento.Venda.ECF.Id));

              itemVendaAbastecimento.Venda.ECF = cacheKeyValueEcfsDeVendas[itemVendaAbastecimento.Venda.ECF.Id];
            }

            // gerarLinhaRegistroC2TabelaAbastecimentoAutomacao receives both sale lookups together
            // with the company CNPJ and decides the line's content.
            var linhaArquivo = gerarLinhaRegistroC2TabelaAbastecimentoAutomacao(abastecimento, itemVendaAbastecimento, empresa.CNPJ, itemVendaLancAbastecimentoManual);

            linhasArquivo.Add(linhaArquivo);
          }

          #endregion Preencher linha C2 com registros de abastecimentos de automação

          #region Preencher linha S2 e S3 com registros de pré-contas

          // S2 and S3 lines are collected separately and appended as all S2 lines, then all S3
          // lines. Nothing is appended when no S2 line was kept.
          List<LinhaArquivoFiscal> linhasS2 = new List<LinhaArquivoFiscal>();
          List<LinhaArquivoFiscal> linhasS3 = new List<LinhaArquivoFiscal>();
          if (!Util.IsNullOrEmpty(fichasUsoCache))
          {
            // Sheets are processed in order of their pre-account's CPU start time.
            foreach (FichaPreConta ficha in fichasUsoCache.OrderBy(f => f.PreConta.DataHoraInicioOperacaoCPU))
            {
              // A failed sheet hash marks both S2 and every S3 of the sheet. The pre-account hash
              // marks both S2 and S3. The conference report and its ECF mark only S2.
              bool fichaInvalida = ficha.HashCodePAFECF != GerarHashCodePAFECF(ficha);
              bool gerarInformacoesDesconhecidas = fichaInvalida;

              if (!gerarInformacoesDesconhecidas)
                gerarInformacoesDesconhecidas = ficha.PreConta.HashCodePAFECF != GerarHashCodePAFECF(ficha.PreConta);

              // COO and ECF serial stay 0 and empty unless the pre-account has a saved conference
              // report.
              Int32 coo = 0;
              String identEcf = String.Empty;
              if (ficha.PreConta.RelatorioConferenciaPreConta != null && ficha.PreConta.RelatorioConferenciaPreConta.Id > 0)
              {
                coo = ficha.PreConta.RelatorioConferenciaPreConta.ContadorOrdemOperacao;
                identEcf = ficha.PreConta.RelatorioConferenciaPreConta.ECF.NumeroSerie;

                if (!gerarInformacoesDesconhecidas)
                  gerarInformacoesDesconhecidas = ficha.PreConta.RelatorioConferenciaPreConta.HashCodePAFECF != GerarHashCodePAFECF(ficha.PreConta.RelatorioConferenciaPreConta);

                if (!gerarInformacoesDesconhecidas)
                  gerarInformacoesDesconhecidas = ficha.PreConta.RelatorioConferenciaPreConta.ECF.HashCodePAFECF != GerarHashCodePAFECF(ficha.PreConta.RelatorioConferenciaPreConta.ECF);
              }

              var linhaArquivoS2 = new LinhaArquivoFiscal();
              linhaArquivoS2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "S2"));
              linhaArquivoS2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, empresa.CNPJ));
              linhaArquivoS2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, ficha.PreConta.DataHoraInicioOperacaoCPU));
              linhaArquivoS2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, ficha.PreConta.DataHoraInicioOperacaoCPU));
              // An invalid S2 prints the sheet id as text, padded on the left with '?', with '?'
              // as the filler. For example, id 42 becomes eleven '?' followed by 42.
              if (gerarInformacoesDesconhecidas)
                linhaArquivoS2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 13, ficha.Id.ToString().PadLeft(13, '?'), '?'));
              else
                linhaArquivoS2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, ficha.Id));
              // The net value goes in as cents rounded to whole units; for example, 57.9 gives
              // 5790.
              linhaArquivoS2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, Math.Round(ficha.PreConta.ValorTotalLiquido * 100, 0)));
              linhaArquivoS2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, coo));
              linhaArquivoS2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 20, identEcf));

              bool adicionouS3 = false;
              foreach (ItemPreConta item in ficha.PreConta.Itens.OrderBy(i => i.NumeroItem))
              {
                // Only items in normal situation produce S3 lines, so a sheet whose items are all
                // cancelled gets neither S2 nor S3.
                if (item.Situacao != SituacoesItemVenda.Normal)
                  continue;

                // Item validity checks, in order: the sheet, the item, its pre-account, then any
                // saved product, service, fuel or automation fueling linked to it.
                Boolean itemInvalido = fichaInvalida;
                if (!itemInvalido)
                  itemInvalido = item.HashCodePAFECF != GerarHashCodePAFECF(item);

                if (!itemInvalido)
                  itemInvalido = item.PreConta.HashCodePAFECF != GerarHashCodePAFECF(item.PreConta);

                if (!itemInvalido && item.Produto != null && item.Produto.Id > 0)
                  itemInvalido = item.Produto.HashCodePAFECF != GerarHashCodePAFECF(item.Produto);

                if (!itemInvalido && item.Servico != null && item.Servico.Id > 0)
                  itemInvalido = item.Servico.HashCodePAFECF != GerarHashCodePAFECF(item.Servico);

                if (!itemInvalido && item.Combustivel != null && item.Combustivel.Id > 0)
                  itemInvalido = item.Combustivel.HashCodePAFECF != GerarHashCodePAFECF(item.Combustivel);

                if (!itemInvalido && item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.Id > 0)
                  itemInvalido = item.AbastecimentoAutomacao.HashCodePAFECF != GerarHashCodePAFECF(item.AbastecimentoAutomacao);

                var linhaArquivoS3 = new LinhaArquivoFiscal();
                linhaArquivoS3.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "S3"));
                linhaArquivoS3.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, empresa.CNPJ));
                linhaArquivoS3.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, ficha.PreConta.DataHoraInicioOperacaoCPU));
                linhaArquivoS3.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, ficha.PreConta.DataHoraInicioOperacaoCPU));
                if (itemInvalido)
                  linhaArquivoS3.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 13, ficha.Id.ToString().PadLeft(13, '?'), '?'));
                else
                  linhaArquivoS3.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, ficha.Id));
                linhaArquivoS3.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, item.CodigoFiscal));
                linhaArquivoS3.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 100, item.DescricaoItem));
                linhaArquivoS3.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, Math.Round(item.Quantidade * 1000, 0)));
                linhaArquivoS3.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, item.SiglaUnidadeMedida));
                // The unit price is derived from total and quantity by
                // PDV.CalcularPrecoUnitarioUsandoTruncamentoValores, passing 3 for fuel and 2
                // otherwise. The result is then scaled by 1000 and rounded to whole units.
                Int32 decimaisParaIgnorar = item.Combustivel != null && item.Combustivel.Id > 0 ? 3 : 2;
                Double precoUnit = PDV.CalcularPrecoUnitarioUsandoTruncamentoValores(item.ValorTotal, item.Quantidade, decimaisParaIgnorar);
                linhaArquivoS3.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, Math.Round(precoUnit * 1000, 0)));
                linhaArquivoS3.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, 3));
                linhaArquivoS3.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, 3));

                linhasS3.Add(linhaArquivoS3);
                adicionouS3 = true;
              }

              // The S2 line is kept only if at least one S3 line was produced for this sheet.
              if (adicionouS3)
                linhasS2.Add(linhaArquivoS2);
            }

            if (linhasS2.Count > 0)
            {
              linhasArquivo.AddRange(linhasS2);
              linhasArquivo.AddRange(linhasS3);
            }
          }

          #endregion Preencher linha S2 e S3 com registros de pré-contas

        }

        // The printer's own hash is compared once here; the result is the starting validity of
        // every R record belonging to this ECF.
        Boolean preencherHashCodeECFRZs = ecf.HashCodePAFECF == GerarHashCodePAFECF(ecf);

        #region Preencher linha R01 com registros referente ao Z corrente (relatório fiscal das Reduções-Z).

        // R01 also requires the company hash. A failure turns the spaces of the model text into
        // '?'.
        valido = preencherHashCodeECFRZs;
        modelo = arquivoModelo;
        if (valido)
          valido = empresa.HashCodePAFECF == GerarHashCodePAFECF(empresa);
        if (!valido)
          modelo = arquivoModelo.Replace(' ', '?');

        var linhaArquivoZDados = new LinhaArquivoFiscal();
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R01"));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecf.NumeroSerie));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (ecf.IndicadorMFAdicional ?? "").Trim()));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 7, ecf.Tipo));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecf.NomeFabricante));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, modelo, valido ? ' ' : '?'));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, ecf.VersaoFirmware));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, ecf.DataHoraGravacaoFirmware));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, ecf.DataHoraGravacaoFirmware));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 3, ecf.NumeroECF));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, empresa.CNPJ));
        // Registration numbers of the company and of the software house are reduced to letters and
        // digits before being written.
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Util.ObterApenasLetrasENumeros(empresa.InscricaoEstadual)));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Sistema.InformacoesAplicativo.CNPJ_SoftwareHouse_PAFECF));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Util.ObterApenasLetrasENumeros(Sistema.InformacoesAplicativo.IE_SoftwareHouse_PAFECF)));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Util.ObterApenasLetrasENumeros(Sistema.InformacoesAplicativo.IM_SoftwareHouse_PAFECF)));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 40, Sistema.InformacoesAplicativo.NomeFantasiaSoftwareHouse_PAFECF));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 40, Util.ApplicationName));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, Sistema.Versao.ToString(CacheDados.NumeroDigitosVersaoApresentados)));
        // The authenticated-file digest is written without dashes, and as empty when it is null.
        // The period bounds and the requirements version follow.
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 32, Sistema.CodigoMD5ListaArquivosAutenticados == null ? String.Empty : Sistema.CodigoMD5ListaArquivosAutenticados.Replace("-", "")));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, dataInicial));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, dataFinal));
        linhaArquivoZDados.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, Util.ObterApenasLetrasENumeros(CacheDados.VersaoEspecificacaoRequisitosPAFECF)));
        linhasArquivo.Add(linhaArquivoZDados);
        #endregion Preencher linha R01 com registros referente ao Z corrente (relatório fiscal das Reduções-Z).

        #region Preencher linhas R02 e R03 com registros referentes às informações de cada Redução-Z
        // R03 lines are held back and appended only after every R02 line.
        List<LinhaArquivoFiscal> linhasArquivoR03 = new List<LinhaArquivoFiscal>();

        foreach (ReducaoZ rz in rzes)
        {
          // rzValida is kept for this Z-report's R03 lines, so a totalizer line needs the printer,
          // the Z-report and its own hash to pass.
          valido = preencherHashCodeECFRZs;
          Boolean rzValida = rz.HashCodePAFECF == GerarHashCodePAFECF(rz);
          modelo = arquivoModelo;
          if (valido)
            valido = rzValida;
          if (!valido)
            modelo = arquivoModelo.Replace(' ', '?');

          var linhaArquivoRZDado = new LinhaArquivoFiscal();
          linhaArquivoRZDado.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R02"));
          linhaArquivoRZDado.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecf.NumeroSerie));
          linhaArquivoRZDado.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (ecf.IndicadorMFAdicional ?? "").Trim()));
          linhaArquivoRZDado.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, modelo, valido ? ' ' : '?'));
          linhaArquivoRZDado.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, rz.NumeroUsuarioECF));
          linhaArquivoRZDado.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, rz.ContadorReducaoZ));
          linhaArquivoRZDado.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, rz.ContadorOrdemOperacao));
          linhaArquivoRZDado.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, rz.ContadorReinicioOperacao));
          linhaArquivoRZDado.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, rz.DataMovimento));
          linhaArquivoRZDado.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, rz.DataHoraEmissao));
          linhaArquivoRZDado.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, rz.DataHoraEmissao));
          // Gross sales go in as cents rounded to whole units, followed by a fixed "S".
          linhaArquivoRZDado.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Math.Round(rz.TotalVendaBruta * 100, 0)));
          linhaArquivoRZDado.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "S"));
          linhasArquivo.Add(linhaArquivoRZDado);

          #region Preencher linha R03 com registros de Totalizadores Parciais da Redução-Z selecionada

          // Within each Z-report, totalizers are ordered by their fisco code.
          foreach (TotalizadorParcialReducaoZ tpRz in rz.TotalizadoresParciais.OrderBy(t => t.CodigoFisco))
          {
            valido = preencherHashCodeECFRZs;
            modelo = arquivoModelo;
            if (valido)
              valido = rzValida;
            if (valido)
              valido = tpRz.HashCodePAFECF == GerarHashCodePAFECF(tpRz);
            if (!valido)
              modelo = arquivoModelo.Replace(' ', '?');

            var linhaArquivoBase = new LinhaArquivoFiscal();
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R03"));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecf.NumeroSerie));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (ecf.IndicadorMFAdicional ?? "").Trim()));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, modelo, valido ? ' ' : '?'));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, rz.NumeroUsuarioECF));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, rz.ContadorReducaoZ));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 7, tpRz.CodigoFisco));
            // The value is scaled by 100 and rounded to two decimals; for example, 12.34 gives
            // 1234.
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, Math.Round(tpRz.ValorTotalizador * 100, 2)));
            linhasArquivoR03.Add(linhaArquivoBase);
          }

          #endregion Preencher linha R03 com registros de Totalizadores Parciais da Redução-Z selecionada
        }
        linhasArquivo.AddRange(linhasArquivoR03);
        #endregion Preencher linhas R02 e R03 com registros referentes às informações de cada Redução-Z

        #region Preencher linha R04 e R05 com registros de vendas PAFECF

        // R04 and R05 lines are collected first, and interleaved with the manual-entry lines when
        // appended.
        List<LinhaArquivoFiscal> listaLinhasR04 = new List<LinhaArquivoFiscal>();
        List<LinhaArquivoFiscal> listaLinhasR05 = new List<LinhaArquivoFiscal>();

        foreach (Venda venda in vendasParaRegistrosPAFECF)
        {
          // Nozzle-swap sales and anything that is not a coupon, including the NF-e and NFC-e
          // sales in the combined list, are left out of R04 and R05.
          if (venda.TipoVenda == TiposVenda.AbastTrocaBico || venda.TipoDocumentoFiscal != TiposDocumentoFiscal.Cupom)
            continue;

          #region Preencher linhas 'R04' referente a vendas

          modelo = arquivoModelo;
          valido = preencherHashCodeECFRZs;
          // venValido is kept so that the sale's items inherit the sale hash result. The customer
          // hashes affect only the R04 line.
          bool venValido = venda.HashCodePAFECF == GerarHashCodePAFECF(venda);
          if (valido)
            valido = venValido;

          if (valido && venda.Cliente != null && venda.Cliente.Id > 0)
            valido = venda.Cliente.HashCodePAFECF == GerarHashCodePAFECF(venda.Cliente);
          if (valido && venda.ClienteAvulso != null && venda.ClienteAvulso.Id > 0)
            valido = venda.ClienteAvulso.HashCodePAFECF == GerarHashCodePAFECF(venda.ClienteAvulso);

          if (!valido)
            modelo = arquivoModelo.Replace(' ', '?');

          var linhaArquivo = new LinhaArquivoFiscal();
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R04"));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecf.NumeroSerie));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (ecf.IndicadorMFAdicional ?? "").Trim()));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, modelo, valido ? ' ' : '?'));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, ecf.NumeroUsuario));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, venda.NumeroCCF));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, venda.NumeroCOO));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, venda.DataHoraInicioOperacaoECF));
          // A sale in situation Cancelada gets zero gross and zero net. Otherwise gross is net
          // plus the subtotal discount, all in cents: net 95.00 with a 5.00 discount gives 10000,
          // 500 and 9500. The cancel flag is "S" for both Cancelada and CanceladaPorNFCe.
          if (venda.Situacao == SituacoesVenda.Cancelada)
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, 0));
          else
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Math.Round(((venda.ValorTotalLiquido + venda.ValorDescontoSubtotal) * 100), 2)));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, Math.Round(venda.ValorDescontoSubtotal * 100, 2)));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "V"));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "V"));
          if (venda.Situacao == SituacoesVenda.Cancelada)
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, 0));
          else
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Math.Round(venda.ValorTotalLiquido * 100, 2)));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, venda.Situacao == SituacoesVenda.Cancelada || venda.Situacao == SituacoesVenda.CanceladaPorNFCe ? "S" : "N"));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "D"));
          String clienteNome = String.Empty, clienteCPFCNPJ = String.Empty;

          // A registered customer takes precedence over a walk-in customer. With neither, name and
          // document stay empty.
          if (venda.Cliente != null && venda.Cliente.Id > 0)
          {
            clienteNome = venda.Cliente.Nome;
            clienteCPFCNPJ = venda.Cliente.NumeroCPFCNPJ;
          }
          else if (venda.ClienteAvulso != null && venda.ClienteAvulso.Id > 0)
          {
            clienteNome = venda.ClienteAvulso.Nome;
            clienteCPFCNPJ = venda.ClienteAvulso.NumeroCPFCNPJ;
          }
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 40, clienteNome));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Util.ObterApenasLetrasENumeros(clienteCPFCNPJ)));

          listaLinhasR04.Add(linhaArquivo);

          #endregion Preencher linhas 'R04' referente a vendas

          #region Preencher linhas 'R05' referente a itens de vendas

          // Every item gets an R05 line, cancelled ones included, and cancelled items carry "S" in
          // the cancel field.
          foreach (ItemVenda item in venda.Itens.OrderBy(i => i.NumeroItem))
          {
            // Item validity requires the printer, the sale, the item, and each saved product,
            // service, fuel and fuel type hash.
            valido = preencherHashCodeECFRZs;
            modelo = arquivoModelo;
            if (valido)
              valido = venValido;
            if (valido)
              valido = item.HashCodePAFECF == GerarHashCodePAFECF(item);

            if (valido && item.Produto != null && item.Produto.Id > 0)
              valido = item.Produto.HashCodePAFECF == GerarHashCodePAFECF(item.Produto);
            if (valido && item.Servico != null && item.Servico.Id > 0)
              valido = item.Servico.HashCodePAFECF == GerarHashCodePAFECF(item.Servico);
            if (valido && item.Combustivel != null && item.Combustivel.Id > 0)
            {
              valido = item.Combustivel.HashCodePAFECF == GerarHashCodePAFECF(item.Combustivel);
              if (valido && item.Combustivel.Tipo != null && item.Combustivel.Tipo.Id > 0)
                valido = item.Combustivel.Tipo.HashCodePAFECF == GerarHashCodePAFECF(item.Combustivel.Tipo);
            }

            if (!valido)
              modelo = arquivoModelo.Replace(' ', '?');

            var linhaArquivoBase = new LinhaArquivoFiscal();
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R05"));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecf.NumeroSerie));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (ecf.IndicadorMFAdicional ?? "").Trim()));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, modelo, valido ? ' ' : '?'));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, ecf.NumeroUsuario));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, venda.NumeroCOO));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, venda.NumeroCCF));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 3, item.NumeroItem));

            #region Mostrar código e descrição com base no tipo de venda referente ao item
            // Code and description come from the first saved entity among product, service and
            // fuel. Fuel codes use the Abastecimento entity kind.
            String descricao = String.Empty, codigo = String.Empty;
            if (item.Produto != null && item.Produto.Id > 0)
            {
              descricao = item.Produto.Descricao;
              codigo = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, item.Produto);
            }
            else if (item.Servico != null && item.Servico.Id > 0)
            {
              descricao = item.Servico.Descricao;
              codigo = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Servico, item.Servico);
            }
            else if (item.Combustivel != null && item.Combustivel.Id > 0)
            {
              descricao = item.Combustivel.Descricao;
              codigo = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.ABASTECIMENTO, item.Combustivel);
            }
            #endregion Mostrar código e descrição com base no tipo de venda referente ao item

            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, codigo));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 100, descricao));
            // Quantity and unit price are scaled by 1000 and rounded to three decimals.
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, Math.Round(item.Quantidade * 1000, 3)));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, item.SiglaUnidadeMedida));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, Math.Round(item.PrecoUnitario * 1000, 3)));

            Double valorTotalItem, valorAcrescimoItem, valorCancelamentoDescontoItem;
            // obterValoresItemParaArquivoPAFECF fills the total, surcharge and
            // cancellation/discount values, which are then scaled by 100.
            obterValoresItemParaArquivoPAFECF(item, out valorTotalItem, out valorAcrescimoItem, out valorCancelamentoDescontoItem);
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, Math.Round(valorTotalItem * 100, 0)));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, Math.Round(valorAcrescimoItem * 100, 0)));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Math.Round(valorCancelamentoDescontoItem * 100, 2)));
            // The tax code comes from obterCodigoTributacaoFisco, using the item's tax type, ECF
            // rate index and percentage.
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 7, obterCodigoTributacaoFisco(item.TipoTributacao, item.IndiceAliquotaECF, item.PercentualImposto)));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, item.Situacao == SituacoesItemVenda.Cancelado ? "S" : "N"));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, 0));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "T"));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "T"));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, 3));
            linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, 3));

            listaLinhasR05.Add(linhaArquivoBase);
          }

          #endregion Preencher linhas 'R05' referente a itens de vendas
        }
        #endregion Preencher linha R04 e R05 com registros de vendas PAFECF

        #region Preencher linha R04 e R05 com registros de vendas de lançamento manual

        List<LinhaArquivoFiscal> listaLinhasR04LancManual = new List<LinhaArquivoFiscal>();
        List<LinhaArquivoFiscal> listaLinhasR05LancManual = new List<LinhaArquivoFiscal>();

        // Manual-entry sales produce R04/R05 only without 02.04; under 02.04 they become J1/J2
        // lines instead.
        if (!ER0204PAFECF)
        {
          foreach (VendaLancamentoManual venda in vendasLancManual)
          {
            // Validity starts true because no printer applies; the sale hash, then the item and
            // entity hashes, decide it. A valid line leaves the model empty, and an invalid one
            // prints the model with '?' in place of spaces.
            modelo = String.Empty;
            valido = true;
            Boolean vendaManualValida = venda.HashCodePAFECF == GerarHashCodePAFECF(venda);
            if (valido)
              valido = vendaManualValida;
            if (!valido)
              modelo = arquivoModelo.Replace(' ', '?');

            var linhaArquivo = new LinhaArquivoFiscal();
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R04"));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, String.Empty));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, String.Empty));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, modelo, valido ? ' ' : '?'));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, String.Empty));
            // The sale number takes the position that CCF holds in printer lines, in R04 here as
            // in R05 and R07 further down, with printer fields left empty.
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, venda.Numero));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, String.Empty));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, venda.DataEmissao));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Math.Round(venda.ValorTotal * 100, 2)));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "V"));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "V"));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Math.Round(venda.ValorTotal * 100, 2)));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "N"));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "D"));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 40, String.Empty));
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Util.ObterApenasLetrasENumeros(venda.CPF_CNPJ)));

            listaLinhasR04LancManual.Add(linhaArquivo);

            foreach (ItemVendaLancamentoManual item in venda.Itens.OrderBy(i => i.NumeroItem))
            {
              modelo = String.Empty;
              valido = true;
              if (valido)
                valido = vendaManualValida;
              if (valido)
                valido = item.HashCodePAFECF == GerarHashCodePAFECF(item);
              if (valido && item.Produto != null && item.Produto.Id > 0)
                valido = item.Produto.HashCodePAFECF == GerarHashCodePAFECF(item.Produto);
              if (valido && item.Servico != null && item.Servico.Id > 0)
                valido = item.Servico.HashCodePAFECF == GerarHashCodePAFECF(item.Servico);
              if (valido && item.Combustivel != null && item.Combustivel.Id > 0)
              {
                valido = item.Combustivel.HashCodePAFECF == GerarHashCodePAFECF(item.Combustivel);
                if (valido && item.Combustivel.Tipo != null && item.Combustivel.Tipo.Id > 0)
                  valido = item.Combustivel.Tipo.HashCodePAFECF == GerarHashCodePAFECF(item.Combustivel.Tipo);
              }

              if (!valido)
                modelo = arquivoModelo.Replace(' ', '?');

              var linhaArquivoBase = new LinhaArquivoFiscal();
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R05"));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, String.Empty));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, String.Empty));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, modelo, valido ? ' ' : '?'));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, String.Empty));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, 0));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, venda.Numero));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 3, item.NumeroItem));

              #region Mostrar código, descrição e unidade com base no tipo de item
              String descricao = String.Empty, codigo = String.Empty, siglaUnidade = String.Empty;
              if (item.Produto != null && item.Produto.Id > 0)
              {
                descricao = item.Produto.Descricao;
                codigo = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, item.Produto);
                siglaUnidade = item.Produto.SiglaUnidadeMedida;
              }
              else if (item.Servico != null && item.Servico.Id > 0)
              {
                descricao = item.Servico.Descricao;
                codigo = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Servico, item.Servico);
                siglaUnidade = item.Servico.SiglaUnidadeMedida;
              }
              else if (item.Combustivel != null && item.Combustivel.Id > 0)
              {
                descricao = item.Combustivel.Descricao;
                codigo = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.ABASTECIMENTO, item.Combustivel);
                siglaUnidade = item.Combustivel.Tipo.SiglaUnidadeMedida;
              }
              #endregion Mostrar código, descrição e unidade com base no tipo de item

              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, codigo));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 100, descricao));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, Math.Round(item.Quantidade * 1000, 3)));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, siglaUnidade));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, Math.Round(item.PrecoUnitario * 1000, 3)));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, 0));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, 0));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Math.Round(item.ValorTotal * 100, 2)));
              // The rate index passed for manual items is 0.
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 7, obterCodigoTributacaoFisco(item.TipoTributacao, 0, item.PercentualImposto)));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "N"));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, 0));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "T"));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "T"));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, 3));
              linhaArquivoBase.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, 3));

              listaLinhasR05LancManual.Add(linhaArquivoBase);
            }
          }
        }

        // Final order: manual R04, ECF R04, manual R05, ECF R05.
        linhasArquivo.AddRange(listaLinhasR04LancManual);
        linhasArquivo.AddRange(listaLinhasR04);
        linhasArquivo.AddRange(listaLinhasR05LancManual);
        linhasArquivo.AddRange(listaLinhasR05);

        #endregion Preencher linha R04 e R05 com registros de vendas de lançamento manual

        #region Preencher linha R06 com registros de documentos emitidos pelo ECF

        // Documents are written in load order. Only managerial reports, credit/debit receipts and
        // non-fiscal receipts produce R06; any other type is skipped by the continue in the
        // switch.
        foreach (DocumentoECF documento in documentos)
        {
          modelo = arquivoModelo;
          valido = preencherHashCodeECFRZs;
          if (valido)
            valido = documento.HashCodePAFECF == GerarHashCodePAFECF(documento);
          if (!valido)
            modelo = arquivoModelo.Replace(' ', '?');

          String tipoDocumento = String.Empty;
          switch (documento.Tipo)
          {
            case TiposDocumentoECF.RelatorioGerencial: tipoDocumento = "RG"; break;
            case TiposDocumentoECF.ComprovanteCreditoDebito: tipoDocumento = "CC"; break;
            case TiposDocumentoECF.ComprovanteNaoFiscal: tipoDocumento = "CN"; break;
            default: continue;
          }

          var linhaArquivo = new LinhaArquivoFiscal();
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R06"));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecf.NumeroSerie));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (ecf.IndicadorMFAdicional ?? "").Trim()));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, modelo, valido ? ' ' : '?'));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, ecf.NumeroUsuario));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, documento.ContadorOrdemOperacao));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, documento.ContadorOperacaoNaoFiscal));
          // The managerial report counter and the credit/debit receipt counter are each written
          // only for their own document type; otherwise the field holds 0.
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, documento.Tipo == TiposDocumentoECF.RelatorioGerencial ? documento.ContadorRelatorioGerencial : 0));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, documento.Tipo == TiposDocumentoECF.ComprovanteCreditoDebito ? documento.ContadorComprovanteCreditoDebito : 0));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, tipoDocumento));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, documento.DataHoraEncerramentoDocumento));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, documento.DataHoraEncerramentoDocumento));
          linhasArquivo.Add(linhaArquivo);
        }

        #endregion Preencher linha R06 com registros de documentos emitidos pelo ECF

        #region Preencher linha R07 com registros de vendas lançamentos manuais não fiscais

        // Every manual-entry sale yields one cash R07 line for its full total, with no hash check,
        // so it is never marked. These lines come before the payment R07 lines.
        foreach (VendaLancamentoManual venda in vendasLancManual)
        {
          modelo = String.Empty;
          valido = true;

          var linhaArquivo = new LinhaArquivoFiscal();
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R07"));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, String.Empty));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, String.Empty));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, modelo, valido ? ' ' : '?'));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, String.Empty));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, 0));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, venda.Numero));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, 0));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 15, "Dinheiro"));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, Math.Round(venda.ValorTotal * 100, 2)));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "N"));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));

          linhasArquivo.Add(linhaArquivo);
        }
        #endregion Preencher linha R07 com registros de vendas lançamentos manuais não fiscais

        #region Preencher linha R07 com registros de pagamentos

        // Receipts and settlements are kept only when they emitted a specific non-fiscal receipt,
        // and nozzle-swap sales only under that same condition. Gauge-test sales are dropped.
        var listaPagamentos = new List<Pagamento>();
        listaPagamentos.AddRange(pagamentosECF.Where(p => (p.Receita == null || p.Receita.Id <= 0 || p.Receita.EmitiuComprovanteRecebimentoNaoFiscalEspecifico) &&
          (p.Quitacao == null || p.Quitacao.Id <= 0 || p.Quitacao.EmitiuComprovanteRecebimentoNaoFiscalEspecifico) &&
          (p.Venda == null || p.Venda.TipoVenda != TiposVenda.AbastTrocaBico || p.Venda.EmitiuComprovanteRecebimentoNaoFiscalEspecifico) &&
          (p.Venda == null || p.Venda.TipoVenda != TiposVenda.Afericao)));

        foreach (Pagamento p in listaPagamentos)
        {
          // Payment validity requires the printer, the payment, the payment method when
          // PafEcfGeral is on, and each saved sale, receipt or settlement.
          valido = preencherHashCodeECFRZs;
          if (valido)
            valido = p.HashCodePAFECF == GerarHashCodePAFECF(p);

          if (valido && CacheDados.PafEcfGeral)
            valido = p.FormaPagamento.HashCodePAFECF == GerarHashCodePAFECF(p.FormaPagamento);
          if (valido && p.Venda != null && p.Venda.Id > 0)
            valido = p.Venda.HashCodePAFECF == GerarHashCodePAFECF(p.Venda);
          if (valido && p.Receita != null && p.Receita.Id > 0)
            valido = p.Receita.HashCodePAFECF == GerarHashCodePAFECF(p.Receita);
          if (valido && p.Quitacao != null && p.Quitacao.Id > 0)
            valido = p.Quitacao.HashCodePAFECF == GerarHashCodePAFECF(p.Quitacao);

          modelo = String.Empty;
          String serial = String.Empty, indicadorMF = String.Empty;
          Int16 numeroUsuario = 0;
          Int32 cooDocECF = 0;
          Int64 ccf = 0;

          // Printer identification, COO and CCF are filled only for coupon or nozzle-swap sales.
          // An NF-e or NFC-e sale puts its document identification number in the CCF field and
          // leaves the printer fields empty.
          if (p.Venda != null && p.Venda.Id > 0)
          {
            if (p.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.Cupom || p.Venda.TipoVenda == TiposVenda.AbastTrocaBico)
            {
              serial = ecf.NumeroSerie;
              indicadorMF = (ecf.IndicadorMFAdicional ?? "").Trim();
              modelo = arquivoModelo;
              numeroUsuario = ecf.NumeroUsuario;
              cooDocECF = p.NumeroCOODocumentoECF;
              ccf = p.Venda.NumeroCCF;
            }
            else
              ccf = p.Venda.DocumentoFiscal.NumeroIdentificacaoDocumento;
          }

          // For a payment without printer data, a valid line leaves the model empty, while an
          // invalid one shows the model with '?' in place of spaces.
          if (!valido)
            modelo = arquivoModelo.Replace(' ', '?');

          var linhaArquivo = new LinhaArquivoFiscal();
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R07"));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, serial));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, indicadorMF));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, modelo, valido ? ' ' : '?'));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, numeroUsuario));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, cooDocECF));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, ccf));

          // The six-digit field carries the non-fiscal counter of the receipt, the settlement, or
          // the qualifying nozzle-swap sale, in that order of preference; otherwise it holds 0.
          Int32 coo = 0;
          if (p.Receita != null && p.Receita.Id > 0)
            coo = p.Receita.NumeroCONF;
          else if (p.Quitacao != null && p.Quitacao.Id > 0)
            coo = p.Quitacao.NumeroCONF;
          else if (p.Venda != null && p.Venda.Id > 0 && p.Venda.TipoVenda == TiposVenda.AbastTrocaBico && p.Venda.EmitiuComprovanteRecebimentoNaoFiscalEspecifico)
            coo = p.Venda.NumeroCONF;

          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, coo));
          // Card payments print a fixed credit or debit text instead of the method's ECF
          // description, matching the labels used in A2.
          if (p.DetalhePgtoCartao != null && p.DetalhePgtoCartao.Id > 0)
          {
            String tipoCartao = "Cartão Débito";
            if (p.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.CartaoCredito)
              tipoCartao = "Cartão Crédito";
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 15, tipoCartao));
          }
          else
            linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 15, p.FormaPagamento.DescricaoECF));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, Math.Round(p.Valor * 100, 2)));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "N"));
          linhaArquivo.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));

          linhasArquivo.Add(linhaArquivo);
        }
        #endregion Preencher linha R07 com registros de pagamentos

        // J1/J2 are written only under 02.04: headers for manual notes, NF-e and NFC-e first, then
        // their items in the same order.
        if (ER0204PAFECF)
        {
          #region Preencher linhas J1 e J2 com registros de notas fiscais manuais, NF-e e NFC-e

          List<LinhaArquivoFiscal> listaLinhasJ1LancManual = new List<LinhaArquivoFiscal>();
          List<LinhaArquivoFiscal> listaLinhasJ2LancManual = new List<LinhaArquivoFiscal>();

          // Sorting reassigns vendasLancManual only after R07 has used the earlier order. R04/R05
          // were not built from it under 02.04.
          vendasLancManual = vendasLancManual.OrderBy(v => v.DataEmissao).ThenBy(v => v.Serie).ThenBy(v => v.Numero).ToList();

          #region Preencher registros J1 e J2 para as notas fiscais de lançamento manual

          // Manual notes carry no discount, surcharge or consumer name. The total is passed
          // unscaled and marked not cancelled, with series and number and no access key.
          foreach (VendaLancamentoManual venMap in vendasLancManual)
          {
            Double valorAcrescimoTotal = 0;
            Double valorCancelamentoDescontoTotal = 0;
            Double valorTotalDocumento = venMap.ValorTotal;
            Boolean estadoDodocumento = false;
            String nomeConsumidor = String.Empty;
            String cpfCnpjConsumidor = venMap.CPF_CNPJ ?? String.Empty;

            valorCancelamentoDescontoTotal = 0;

            LinhaArquivoFiscal linhaZRM = gerarLinhaRegistroJ1(empresa.CNPJ, venMap.DataEmissao, valorAcrescimoTotal,
              valorCancelamentoDescontoTotal, false, 0, false, valorTotalDocumento,
              estadoDodocumento, 0, true, nomeConsumidor, cpfCnpjConsumidor, venMap.Numero, venMap.Serie,
              String.Empty, TiposDocumentosFiscaisAlternativosPAFECF.NotaFiscalManual);

            listaLinhasJ1LancManual.Add(linhaZRM);

            foreach (ItemVendaLancamentoManual itemMap in venMap.Itens.OrderBy(i => i.NumeroItem))
            {
              Double valorAcrescimoItem = 0;
              Double valorCancelamentoDescontoItem = 0;
              Double valorTotal = itemMap.ValorTotal;

              // Item lines pass the item's own number and unscaled values, and a rate index of -1
              // to obterCodigoTributacaoFisco.
              LinhaArquivoFiscal linhaZItem = gerarLinhaRegistroJ2(empresa.CNPJ, venMap.DataEmissao,
                (Int16)itemMap.NumeroItem, itemMap.CodigoFiscal, itemMap.Descricao,
                itemMap.Quantidade, itemMap.SiglaUnidadeMedida, itemMap.PrecoUnitario, valorAcrescimoItem,
                valorCancelamentoDescontoItem, valorTotal, obterCodigoTributacaoFisco(itemMap.TipoTributacao, -1, itemMap.PercentualImposto), 3, 3,
                venMap.Numero, venMap.Serie, String.Empty, TiposDocumentosFiscaisAlternativosPAFECF.NotaFiscalManual);

              listaLinhasJ2LancManual.Add(linhaZItem);
            }

          }
          #endregion

          #region Preencher registros J1 e J2 para NF-e

          List<LinhaArquivoFiscal> arrayNFeJ1 = new List<LinhaArquivoFiscal>();
          List<LinhaArquivoFiscal> arrayNFeItensJ2 = new List<LinhaArquivoFiscal>();

          // NF-e sales exclude gauge tests and are ordered by cash movement day, then NF-e series,
          // then document number.
          List<Venda> vendaModelo55 = vendasParaRegistrosPAFECF.Where(v => v.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe && v.TipoVenda != TiposVenda.Afericao).ToList();
          vendaModelo55 = vendaModelo55.OrderBy(v => v.Caixa.DataMovimento).ThenBy(v => (v.DocumentoFiscal as NFe).Serie).ThenBy(v => v.NumeroDocumentoFiscal).ToList();

          foreach (Venda item in vendaModelo55)
          {

            NFe notaFiscalNFe = (item.DocumentoFiscal as NFe);

            Double valorAcrescimoTotal = 0;
            Double valorCancelamentoDescontoTotal = 0;
            Double valorTotalDocumento = 0;
            // Cancellation is read from the note's situation. The sale's own situation decides
            // whether totals are filled, so a cancelled sale passes zero for both.
            Boolean estadoDocumento = notaFiscalNFe.NotaFiscal.Situacao == SituacoesNotaFiscal.Cancelada;
            String nomeConsumidor = item.NomeConsumidor ?? String.Empty;
            String cpfCnpjConsumidor = item.CPF_CNPJ_Consumidor ?? String.Empty;

            // Values reach gerarLinhaRegistroJ1 already in cents. Net 95.00 with a 5.00 discount
            // gives 500 as the discount, 10000 in the argument right after the date, and 9500 as
            // the total.
            valorCancelamentoDescontoTotal = Math.Round(item.ValorDescontoSubtotal * 100, 2);

            if (item.Situacao != SituacoesVenda.Cancelada)
            {
              valorAcrescimoTotal = Math.Round((item.ValorTotalLiquido + item.ValorDescontoSubtotal) * 100, 2);

              valorTotalDocumento = Math.Round(item.ValorTotalLiquido * 100, 2);
            }

            LinhaArquivoFiscal linhaNFeJ1 = gerarLinhaRegistroJ1(empresa.CNPJ, notaFiscalNFe.DataHoraCPUEncerramento, valorAcrescimoTotal,
              valorCancelamentoDescontoTotal, false, 0, false, valorTotalDocumento, estadoDocumento,
              0, true, nomeConsumidor, cpfCnpjConsumidor, notaFiscalNFe.Numero, notaFiscalNFe.Serie, notaFiscalNFe.ChaveAcesso, TiposDocumentosFiscaisAlternativosPAFECF.NFe);

            arrayNFeJ1.Add(linhaNFeJ1);

            // Only normal items are written, and they are renumbered from 1, so items 1, 2
            // (cancelled) and 3 become 1 and 2.
            Int16 contItens = 0;

            foreach (ItemVenda itemNFe in item.Itens.OrderBy(i => i.NumeroItem))
            {
              if (itemNFe.Situacao != SituacoesItemVenda.Normal)
                continue;

              // The unit price is recomputed as total over quantity, rounded to three decimals for
              // fuel and two otherwise. For example, 100.00 over 17.5 gives 5.71, or 5.714 for
              // fuel.
              Int32 frac = (itemNFe.Combustivel != null && itemNFe.Combustivel.Id > 0 ? 3 : 2);
              Double precoUnitarioNFe = Math.Round(itemNFe.ValorTotal / itemNFe.Quantidade, frac);

              Double valorAcrescimoItem = 0;
              Double valorCancelamentoDescontoItem = 0;
              Double valorTotal = itemNFe.ValorTotal;

              LinhaArquivoFiscal linhaNFeJ2 = gerarLinhaRegistroJ2(empresa.CNPJ, notaFiscalNFe.DataHoraCPUEncerramento, ++contItens, itemNFe.CodigoFiscal,
                itemNFe.DescricaoItem, itemNFe.Quantidade, itemNFe.SiglaUnidadeMedida, precoUnitarioNFe, valorAcrescimoItem,
                valorCancelamentoDescontoItem, valorTotal, obterCodigoTributacaoFisco(itemNFe.TipoTributacao, itemNFe.IndiceAliquotaECF, itemNFe.PercentualImposto), 3, 3,
                notaFiscalNFe.Numero, notaFiscalNFe.Serie, notaFiscalNFe.ChaveAcesso, TiposDocumentosFiscaisAlternativosPAFECF.NFe);

              arrayNFeItensJ2.Add(linhaNFeJ2);
            }
          }
          #endregion

          #region Preencher registros J1 e J2 para NFC-e

          List<LinhaArquivoFiscal> arrayNFCeJ1 = new List<LinhaArquivoFiscal>();
          List<LinhaArquivoFiscal> arrayNFCeItensJ2 = new List<LinhaArquivoFiscal>();

          // Every NFC-e sale is kept, ordered the same way as NF-e. Cancellation comes from
          // SituacaoAutorizacaoCancelamento.
          List<Venda> vendasNFCeModelo65 = vendasParaRegistrosPAFECF.Where(v => v.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe).ToList();
          vendasNFCeModelo65 = vendasNFCeModelo65.OrderBy(v => v.Caixa.DataMovimento).ThenBy(v => (v.DocumentoFiscal as NFCe).Serie).ThenBy(v => v.NumeroDocumentoFiscal).ToList();

          foreach (Venda item in vendasNFCeModelo65)
          {

            NFCe notaFiscalNFCe = (item.DocumentoFiscal as NFCe);

            Double valorAcrescimoTotal = 0;
            Double valorCancelamentoDescontoTotal = 0;
            Double valorTotalDocumento = 0;
            Boolean estadoDocumento = notaFiscalNFCe.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.Cancelada;
            String nomeConsumidor = item.NomeConsumidor ?? String.Empty;
            String cpfCnpjConsumidor = item.CPF_CNPJ_Consumidor ?? String.Empty;

            valorCancelamentoDescontoTotal = Math.Round(item.ValorDescontoSubtotal * 100, 2);

            if (item.Situacao != SituacoesVenda.Cancelada)
            {
              valorAcrescimoTotal = Math.Round((item.ValorTotalLiquido + item.ValorDescontoSubtotal) * 100, 2);

              valorTotalDocumento = Math.Round(item.ValorTotalLiquido * 100, 2);
            }

            LinhaArquivoFiscal linhaNFCeJ1 = gerarLinhaRegistroJ1(empresa.CNPJ, notaFiscalNFCe.DataHoraCPUEncerramento, valorAcrescimoTotal,
              valorCancelamentoDescontoTotal, false, 0, false, valorTotalDocumento, estadoDocumento,
              0, true, nomeConsumidor, cpfCnpjConsumidor, notaFiscalNFCe.Numero, notaFiscalNFCe.Serie, notaFiscalNFCe.ChaveAcesso, TiposDocumentosFiscaisAlternativosPAFECF.NFCe);

            arrayNFCeJ1.Add(linhaNFCeJ1);

            Int16 contItens = 0;

            foreach (ItemVenda itemNFCe in item.Itens.OrderBy(i => i.NumeroItem))
            {
              if (itemNFCe.Situacao != SituacoesItemVenda.Normal)
                continue;

              // NFC-e items use obterValoresItemParaArquivoPAFECF and the stored unit price
              // instead of recomputing it.
              Double valorTotalItem, valorAcrescimoItem, valorCancelamentoDescontoItem;
              obterValoresItemParaArquivoPAFECF(itemNFCe, out valorTotalItem, out valorAcrescimoItem, out valorCancelamentoDescontoItem);

              LinhaArquivoFiscal linhaNFCeJ2 = gerarLinhaRegistroJ2(empresa.CNPJ, notaFiscalNFCe.DataHoraCPUEncerramento, ++contItens,
                itemNFCe.CodigoFiscal, itemNFCe.DescricaoItem, itemNFCe.Quantidade, itemNFCe.SiglaUnidadeMedida,
                itemNFCe.PrecoUnitario, valorTotalItem, valorAcrescimoItem, valorCancelamentoDescontoItem,
                obterCodigoTributacaoFisco(itemNFCe.TipoTributacao, itemNFCe.IndiceAliquotaECF, itemNFCe.PercentualImposto), 3, 3,
                notaFiscalNFCe.Numero, notaFiscalNFCe.Serie, notaFiscalNFCe.ChaveAcesso, TiposDocumentosFiscaisAlternativosPAFECF.NFCe);

              arrayNFCeItensJ2.Add(linhaNFCeJ2);
            }
          }
          #endregion

          // All J1 headers (manual, NF-e, NFC-e) precede all J2 items in the same group order.
          linhasArquivo.AddRange(listaLinhasJ1LancManual);
          linhasArquivo.AddRange(arrayNFeJ1);
          linhasArquivo.AddRange(arrayNFCeJ1);
          linhasArquivo.AddRange(listaLinhasJ2LancManual);
          linhasArquivo.AddRange(arrayNFeItensJ2);
          linhasArquivo.AddRange(arrayNFCeItensJ2);

          #endregion
        }

        // The name joins three parts. First, the national code cut to six characters and
        // left-padded with zeros. Second, the serial forced to 14 characters. Third, the movement
        // day or the period as ddMMyyyy. A 6-character serial gets 8 trailing spaces, while a
        // 20-character one keeps its last 14.
        String nomeArquivo = "";
        if (rzGerada != null)
        {
          nomeArquivo = String.Format("{0}{1}{2:ddMMyyyy}.txt", Util.SubstringEx(ecf.CodigoNacional, 6).PadLeft(6, '0'),
                                                                 ecf.NumeroSerie.Length <= 14 ? ecf.NumeroSerie.PadRight(14) : ecf.NumeroSerie.Substring(ecf.NumeroSerie.Length - 14),
                                                                 rzGerada.DataMovimento);

        }
        else
        {
          nomeArquivo = String.Format("{0}{1}{2:ddMMyyyy}-{3:ddMMyyyy}.txt", Util.SubstringEx(ecf.CodigoNacional, 6).PadLeft(6, '0'),
                                                                             ecf.NumeroSerie.Length <= 14 ? ecf.NumeroSerie.PadRight(14) : ecf.NumeroSerie.Substring(ecf.NumeroSerie.Length - 14),
                                                                             dataInicial, dataFinal);
        }

        String caminhoArquivo = Path.Combine(Util.PastaArquivosFiscais, nomeArquivo);

        // This flag is passed as false and never changes, so every file found on disk after
        // writing is listed in the closing message.
        Boolean baseDadosRegistrosPAFECFExatamenteIgualGeracaoRegistroZTotal = false;
        gerarArquivo(linhasArquivo, caminhoArquivo, true, false, baseDadosRegistrosPAFECFExatamenteIgualGeracaoRegistroZTotal);

        temArquivoGerado = true;
        if (!baseDadosRegistrosPAFECFExatamenteIgualGeracaoRegistroZTotal)
        {
          if (File.Exists(caminhoArquivo))
            arquivosGerados.Add(caminhoArquivo);
        }
      }

      // After the loop the status is hidden. The manual path reports no movement when no ECF
      // reached writing, and either path lists the written files.
      CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

      if (!temArquivoGerado && rzGerada == null)
        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado movimento em nenhum ECF no período selecionado", TiposMensagem.Informacao);
      else if (!Util.IsNullOrEmpty(arquivosGerados))
      {
        Boolean tipoPlural = arquivosGerados.Count > 1;
        // The plural form switches the article, noun and verb endings, and the paths are joined
        // one per line.
        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("O{0} arquivo{0} 'Registros do PAF-ECF' fo{1} gerado{0} em:\r\n\r\n{2}",
          tipoPlural ? "s" : String.Empty, tipoPlural ? "ram" : "i", String.Join("\r\n", arquivosGerados)), TiposMensagem.Informacao);
      }
    }
  }
}
