/*
 * Runs the settlement (quitação) of a customer's open documents at the point of sale: term notes,
 * haveres, bounced cheques, and cheques handed out as change. SolicitarQuitacao drives the
 * operator dialogs and fills a Data.Quitacao. It either completes refunds and zero-value
 * settlements itself, through FinalizarQuitacao and ImprimirRelatoriosQuitacao, or returns the
 * quitação so payments can be collected. EfetivarQuitacaoDocumentosCliente posts to the back
 * office. It fetches sequence ids in one batch, builds receipt, haver and extrato INSERTs plus
 * UPDATEs that link each document to its receipt, and runs them as one command list. The
 * back-office readers feed the selection grids, and ObterDadosRequisicoes builds the statement of
 * settled notes. Shared state is two static totalizer indices, a cached column length, and a
 * persisted system flag that EfetivarQuitacaoChequesUsadosComoTroco sets around its posting and
 * VerificarQuitacaoChequesPendente checks.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.CacheDados;
using Melnorel.RenlaZa.ECF;
using RenlaZa.Reports.Data;

#endregion

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Holds only static members, so every caller shares the same totalizer indices and cached
    /// column length; the entity it builds and persists is Data.Quitacao.
    /// </summary>
    public class Quitacao
    {
        #region Variáveis

        /// <summary>
        /// Non-fiscal totalizer index passed to ComunicacaoECF.ImprimirRecebimentoNaoFiscal when
        /// FinalizarQuitacao prints a receipt for a positive settlement; until something assigns
        /// it, it holds 0.
        /// </summary>
        public static int IndiceTotalizadorNaoFiscalECFQuitacao { get; set; }

        public static int IndiceTotalizadorNaoFiscalECFQuitacaoChequesTerceiros { get; set; }

        /// <summary>
        /// Declared length of the OBSERVACAO column of CHEQUE_EMITIDO, used to truncate the
        /// cheque-change observation. 0 means it has not been read yet, which makes
        /// EfetivarQuitacaoDocumentosCliente add the length query to its batch.
        /// </summary>
        private static int tamanhoCampoObsChequeTrocoPFWin = 0;

        #endregion

        #region Métodos

        /// <summary>
        /// Returns null when the operator cancels, when nothing is found or selected, or when the
        /// settlement was already completed here (refund or zero value). Otherwise it returns a
        /// quitação with ValorTotal set, EmAndamento true and PDV.QuitacaoAtual pointing to it,
        /// ready for payment entry.
        /// </summary>
        public static Data.Quitacao SolicitarQuitacao()
        {
            // The settlement is not started when the last Z-reduction data cannot be recorded.
            if (!ComunicacaoECF.GravarDadosUltimaReducaoZ())
                return null;

            // The numeric ids 1, 2 and 3 are what the branches below compare against, so
            // renumbering an option means changing those comparisons too.
            List<ItemListaOpcoes> listaOpcoes = new List<ItemListaOpcoes>();
            listaOpcoes.Add(new ItemListaOpcoes(1, "Recebimento de clientes (Notas a Prazo/Haver)"));
            listaOpcoes.Add(new ItemListaOpcoes(2, "Quitação de cheques devolvidos de clientes cadastrados"));
            listaOpcoes.Add(new ItemListaOpcoes(3, "Quitação de cheques devolvidos (consulta por CPF/CNPJ)"));

            Data.Cliente cliente = null;

            // The chosen ItemListaOpcoes comes back in retorno.Conteudo, and it is cast again each
            // time the option is tested below.
            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Quitação", listaOpcoes, true, false, "Selecione o tipo de quitação");

            if (retorno.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                return null;

            bool chequesDevolvidos = false;
            // valorTotal is the net amount owed, valorRecebido what will be charged, valorHaveres
            // the selected haveres, valorCalculado the amount paid out on a refund, and
            // valorTotalRecebido the documents plus interest and adjustments.
            decimal valorTotal = 0, valorRecebido = 0, valorHaveres = 0, valorCalculado = 0, valorTotalRecebido = 0;

            // Created before the branch so that both the CPF/CNPJ path and the customer path fill
            // the same object, which the common tail then completes.
            Data.Quitacao quitacao = new Data.Quitacao();

            if (((ItemListaOpcoes)retorno.Conteudo).Id == 3)
            {
                string cpfCliente = string.Empty;
                Data.Pessoa pessoa = null;
                bool preencheuPorCupom = false;

                // Reuses the consumer identification from the current cupom. With no CPF/CNPJ the
                // settlement ends without any message.
                PDV.VerificarIdentificacaoConsumidorCupom(out cpfCliente, out pessoa, out preencheuPorCupom);

                if (Util.IsNullOrTrimEmpty(cpfCliente))
                    return null;

                // The status indicator wraps only the back-office query and is hidden before erro
                // is checked, so it is not left on screen when the lookup fails.
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando cheques");

                bool erro = false;

                // On failure the lookup has already logged the error and shown the operator a
                // message. It returns null with erro true, and this method simply returns null.
                List<DocumentoQuitacaoPostoFacil> chequesPendentes = recuperarChequesDevolvidosEmAbertoCliente(cpfCliente, out erro);

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                if (erro)
                    return null;

                // Covers both a null list and a customer with no unsettled cheques.
                if (Util.IsNullOrEmpty(chequesPendentes))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum cheque devolvido foi encontrado para esse CPF/CNPJ.", TiposMensagem.Informacao);
                    return null;
                }

                // Each column binds to a DocumentoQuitacaoPostoFacil property by the name in
                // Propriedade, so these strings must match the property names exactly.
                List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
                colunas.Add(new ColunaGridSelecao() { Descricao = "Débito", Propriedade = "DataMovimento", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Data });
                colunas.Add(new ColunaGridSelecao() { Descricao = "Emissão", Propriedade = "DataEmissao", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Data });
                colunas.Add(new ColunaGridSelecao() { Descricao = "Valor (R$)", Propriedade = "ValorTotal", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Decimal });
                colunas.Add(new ColunaGridSelecao() { Descricao = "Banco", Propriedade = "Banco", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Texto });
                colunas.Add(new ColunaGridSelecao() { Descricao = "Agência", Propriedade = "Agencia", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Texto });
                colunas.Add(new ColunaGridSelecao() { Descricao = "Conta Corrente", Propriedade = "ContaCorrente", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Texto });
                colunas.Add(new ColunaGridSelecao() { Descricao = "Núm. Cheque", Propriedade = "NumeroDocumento", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Texto });
                colunas.Add(new ColunaGridSelecao() { Descricao = "Titular", Propriedade = "Usuario", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Padrao });

                // Conteudo holds the selected rows as a List<object>; null means the grid was
                // cancelled.
                object result = CacheDados.ComunicacaoUsuario.SolicitarItensQuitacao("Cheques devolvidos", colunas, chequesPendentes, "Selecione os cheques para serem quitados", false, false, 0).Conteudo;

                if (result == null)
                    return null;

                // The loop below casts each element to DocumentoQuitacaoPostoFacil, so the grid
                // must return the document objects it was given.
                List<object> listaCheques = (List<object>)result;

                if (listaCheques.Count == 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum cheque foi selecionado para quitação.", TiposMensagem.Informacao);
                    return null;
                }

                // The CPF/CNPJ is stored even when no registered customer matches, in which case
                // Cliente stays unset. Only CHQ documents come through this branch, so the
                // back-office posting takes the cheque path and does not read Cliente.Id.
                quitacao.NumeroCPFCNPJ = cpfCliente;
                Data.Cliente clienteQuit = Cliente.RecuperarPorCPF_CNPJ(cpfCliente);

                if (clienteQuit != null)
                    quitacao.Cliente = clienteQuit;

                quitacao.DocumentosQuitacao = new List<DocumentoQuitacaoPostoFacil>();

                // Every selected cheque is settled in full, and valorTotal is the plain sum of
                // their values. Example: cheques of 120 and 80 give 200.
                foreach (DocumentoQuitacaoPostoFacil documento in listaCheques)
                {
                    quitacao.DocumentosQuitacao.Add(documento);
                    valorTotal += documento.ValorTotal;
                }

                // Bounced cheques looked up by CPF/CNPJ are always settled for their full value,
                // with no adjustment prompt.
                valorRecebido = valorTotal;
            }
            else
            {
                // Options 1 and 2 need a registered customer. A cancelled identification, or
                // content that is not a Data.Cliente, ends the settlement.
                cliente = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoCliente("Identificação do Cliente", "Selecione o cliente para a quitação").Conteudo as Data.Cliente;

                if (cliente == null)
                    return null;

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando documentos");

                //Recuperar as notas
                bool erro = false;
                // A single back-office call returns every open document of this customer, of all
                // types. The choice between options 1 and 2 is made by filtering this list
                // afterwards.
                List<DocumentoQuitacaoPostoFacil> notas = RecuperarNotasAbertoCliente(cliente.Id, out erro);

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                if (erro)
                    return null;

                // labelNotas titles the selection grid and, later, the three-button dialogs for
                // overpayment and shortfall.
                string labelNotas = "Quitação";

                string textoComplementarDaSelecao = string.Empty;
                // exibirColunaUsuario also marks the cheques-only case. It swaps the grid columns,
                // flips the grid's fourth argument, and later skips the amount prompt so the
                // cheques are settled in full.
                bool exibirColunaUsuario = false;

                if (((ItemListaOpcoes)retorno.Conteudo).Id == 2)
                {
                    // Option 2 lists only bounced cheques and option 1 everything else. The same
                    // lookup serves both.
                    notas = notas.Where(c => c.Documento == "CHQ").ToList();
                    textoComplementarDaSelecao = "Selecione os cheques para serem quitados";
                    exibirColunaUsuario = true;
                }
                else if (((ItemListaOpcoes)retorno.Conteudo).Id == 1)
                {
                    notas = notas.Where(c => c.Documento != "CHQ").ToList();
                    textoComplementarDaSelecao = "Selecione os documentos para serem quitados";
                }

                // Se o perfil '122' estiver configurado como 'n', não deve permitir identificar ou filtrar por documentos com status de bloqueio
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BoletosBloqueioDevemAparecer) == "n")
                    notas = notas.Where(c => c.Documento != "BLQ").ToList();

                // Reached both when the customer has nothing open and when the filters removed
                // everything. The message wording follows the chosen option.
                if (Util.IsNullOrEmpty(notas))
                {
                    if (((ItemListaOpcoes)retorno.Conteudo).Id == 1)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum documento em aberto foi encontrado para esse cliente.", TiposMensagem.Informacao);
                    else
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum cheque devolvido foi encontrado para esse cliente.", TiposMensagem.Informacao);

                    return null;
                }

                // Date, type, number and value are shown in both modes. The columns that follow
                // depend on whether cheques or other documents are listed.
                List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
                colunas.Add(new ColunaGridSelecao() { Descricao = "Data Doc.", Propriedade = "DataMovimento", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Data });
                colunas.Add(new ColunaGridSelecao() { Descricao = "Doc.", Propriedade = "Documento", LarguraMinima = 30, TipoCampo = TiposCampoPesquisa.Padrao });
                colunas.Add(new ColunaGridSelecao() { Descricao = "Num. Doc.", Propriedade = "NumeroDocumentoFormatado", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Texto });
                colunas.Add(new ColunaGridSelecao() { Descricao = "Valor (R$)", Propriedade = "ValorTotal", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Decimal });

                // Cheques get a wide user column. Other documents get interest and
                // discount/surcharge columns, matching the amounts added into valorTotalRecebido
                // below.
                if (exibirColunaUsuario)
                    colunas.Add(new ColunaGridSelecao() { Descricao = "Usuário", Propriedade = "Usuario", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.Padrao });
                else
                {
                    colunas.Add(new ColunaGridSelecao() { Descricao = "Juros (R$)", Propriedade = "ValorJuros", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Decimal });
                    colunas.Add(new ColunaGridSelecao() { Descricao = "Desc/Acr (R$)", Propriedade = "Desconto_Acrescimo", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Decimal });
                    colunas.Add(new ColunaGridSelecao() { Descricao = "Usuário", Propriedade = "Usuario", LarguraMinima = 120, TipoCampo = TiposCampoPesquisa.Padrao });
                }

                colunas.Add(new ColunaGridSelecao() { Descricao = "Placa", Propriedade = "Placa", LarguraMinima = 60, TipoCampo = TiposCampoPesquisa.Padrao });

                object result;

                // The development-mode call passes four more arguments, among them the selected
                // customer; the production call omits them.
                if (Sistema.ModoDesenvolvimento)
                    result = CacheDados.ComunicacaoUsuario.SolicitarItensQuitacao(labelNotas, colunas, notas, textoComplementarDaSelecao, !exibirColunaUsuario, false, 0, null, true, cliente, false).Conteudo;
                else
                    result = CacheDados.ComunicacaoUsuario.SolicitarItensQuitacao(labelNotas, colunas, notas, textoComplementarDaSelecao, !exibirColunaUsuario, false, 0).Conteudo;

                if (result == null)
                    return null;

                // Same cast rule as for the cheque grid: each element is cast back to
                // DocumentoQuitacaoPostoFacil in the loop.
                List<object> listaNotas = (List<object>)result;

                quitacao.DocumentosQuitacao = new List<DocumentoQuitacaoPostoFacil>();

                // Counts skipped future-dated documents so that the warning after the loop is
                // shown once, however many there were.
                int qtdeDocumentosDataMovFutura = 0;

                // Collects documents refused because of the NF authorization rule, so they can be
                // listed to the operator after the loop. They are never added to the settlement.
                IList<DocumentoQuitacaoPostoFacil> documentosNotBoletoAutorizada = new List<DocumentoQuitacaoPostoFacil>();
                // Set when an extrato is among the settled documents. It changes the wording of
                // the debit/discount dialog, because a debit then produces a new extrato.
                bool contemExtrato = false;

                // Each selected document passes the date filter first and then the authorization
                // filter. Only documents that pass both are added to DocumentosQuitacao and
                // counted in the totals.
                foreach (DocumentoQuitacaoPostoFacil doc in listaNotas)
                {
                    // Documents dated after the current cash register's movement date are skipped.
                    // The operator is told once, after the loop.
                    if (doc.DataMovimento > Sistema.UltimoCaixa.DataMovimento)
                    {
                        qtdeDocumentosDataMovFutura++;
                        continue;
                    }

                    // Para boletos vinculados a nota, só é possivel quitar se a nota estiver autorizada
                    if (doc.BoletoVinculadoNFNaoAutorizada || (doc.Documento.Trim() == "NF" && doc.StatusNFPFWin != null &&
                        doc.StatusNFPFWin != StatusNfPfWin.Autorizada))
                    {
                        // An NF whose StatusNFPFWin is null is not caught by this check. Only a
                        // boleto flagged as linked to an unauthorized NF, or an NF with a status
                        // other than Autorizada, ends up here.
                        documentosNotBoletoAutorizada.Add(doc);
                        continue;
                    }

                    // Haveres are added to the list as well, so that the back-office posting marks
                    // them settled together with the notes.
                    quitacao.DocumentosQuitacao.Add(doc);

                    // Haveres are credit in the customer's favour, so they are summed apart and
                    // later subtracted from the total.
                    if (doc.Documento == "HAV")
                        valorHaveres += doc.ValorTotal;
                    else
                    {
                        // Only positive interest is added; zero or negative ValorJuros leaves just
                        // ValorTotal. Example: value 100 with interest 5 adds 105.
                        if (doc.ValorJuros > 0)
                            valorTotalRecebido += doc.ValorTotal + doc.ValorJuros;
                        else
                            valorTotalRecebido += doc.ValorTotal;

                        // Desconto_Acrescimo is already signed, being acréscimo minus desconto, so
                        // adding it applies both.
                        if (doc.Desconto_Acrescimo != 0)
                            valorTotalRecebido += doc.Desconto_Acrescimo;
                    }

                    // Only the exact code "EXT" sets the flag, and nothing in the loop clears it
                    // again.
                    if (doc.Documento == "EXT")
                        contemExtrato = true;
                }

                // Shown once after the loop even if several documents were skipped; the remaining
                // documents are still settled.
                if (qtdeDocumentosDataMovFutura > 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Foi selecionado pelo menos um documento de uma data de movimento posterior à data de movimento do caixa atual. " +
                        "A seleção desses documentos será desconsiderada, pois eles não podem ser quitados agora.", TiposMensagem.Alerta);
                }

                // Reuses the selection grid's columns so the refused documents are shown in the
                // same layout they were picked from.
                if (!Util.IsNullOrEmpty(documentosNotBoletoAutorizada))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarGridInformativo("Quitação", colunas, documentosNotBoletoAutorizada.ToList(),
                        "Os documentos abaixo não serão quitados, pois não é possível efetuar quitação de notas com status diferente de AUTORIZADA.");
                }

                // Reached when the operator selected nothing, or when every selected document was
                // skipped by the date or authorization rule.
                if (Util.IsNullOrEmpty(quitacao.DocumentosQuitacao))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum documento foi selecionado para quitação.", TiposMensagem.Informacao);
                    return null;
                }

                // The net amount is the documents plus interest and adjustments, less the haveres
                // being used up. Example: notes totalling 300 with 20 interest, and a haver of 50,
                // give 270.
                valorTotal = valorTotalRecebido - valorHaveres;

                // A negative net means the haveres exceed the documents, so money goes back to the
                // customer. The magnitude is kept and the flag chequesDevolvidos marks it as a
                // refund; despite the name, this is not about bounced cheques.
                if (valorTotal < 0)
                {
                    // Example: documents of 100 and haveres of 150 give -50, which becomes 50 with
                    // the refund flag set.
                    valorTotal *= -1;
                    chequesDevolvidos = true;
                }

                // Only the customer path assigns Cliente here; the CPF/CNPJ path set it earlier,
                // and only when a registered customer matched.
                quitacao.Cliente = cliente;

                // Cheques-only settlement: no amount dialog, and the full net value is charged.
                if (exibirColunaUsuario)
                {
                    valorRecebido = valorTotal;
                }
                else
                {
                    // The amount dialog repeats until one of the branches below accepts the amount
                    // and sets this flag. Cancelling the dialog returns null instead.
                    bool continuarSolicitacaoValorRecebido = false;

                    // Read once before the loop, since the profiles it reads do not change while
                    // the dialog repeats.
                    bool permitirInformarValor = permitirInformarValorPagar();

                    while (!continuarSolicitacaoValorRecebido)
                    {
                        // The dialog receives the haveres and the gross total separately. Any
                        // result other than Sucesso drops the whole settlement, including any
                        // haver prepared in an earlier pass, because nothing has been stored or
                        // assigned to PDV yet.
                        RetornoComunicacaoUsuario retornoIformacoesQuitacao = CacheDados.ComunicacaoUsuario.SolicitarInformacoesQuitacao(valorHaveres, valorTotalRecebido, permitirInformarValor);

                        if (retornoIformacoesQuitacao.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                            return null;

                        // The typed amount arrives in Conteudo and is converted with
                        // Convert.ToDecimal.
                        decimal valorPago = Convert.ToDecimal(retornoIformacoesQuitacao.Conteudo);

                        // In the refund case the amount entered is what is paid out. Any part of
                        // the refund not paid out can become a new haver.
                        if (chequesDevolvidos)
                        {
                            // valorCalculado is set only on this refund path. The common tail uses
                            // it to store a negative ValorTotal.
                            valorCalculado = valorPago;

                            //Se valor pago for menor que o total tem que perguntar se é Adiantamento ou Haver. Ex.: Documentos quitados = R$ 200, e Cliente passou = R$ 150. Logo o Adiantamento / Haver deve ser de R$ 50
                            if (valorTotal > valorCalculado)
                            {
                                decimal valorRestanteDaVendaNaoPago = valorTotal - valorCalculado;

                                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format("Deseja lançar a diferença ({0:c}) como um novo Haver" +
                                " para o cliente?", valorRestanteDaVendaNaoPago)))
                                {
                                    // If the operator declines the new haver, the amount is asked
                                    // for again instead of settling with a loss.
                                    continue;
                                }

                                // Unlike the havers created for an overpayment further down, this
                                // one is queued for replication and its Situacao is not set.
                                Data.HaverAdiantamento haver = new Data.HaverAdiantamento();
                                haver.DataHoraCPU = DateTime.Now;

                                haver.Cliente = cliente;
                                haver.Valor = Convert.ToDouble(valorRestanteDaVendaNaoPago);
                                haver.Tipo = TiposHaverAdiantamento.HaverDinheiro;
                                haver.TipoDocumento = TiposDocumentoHaver.VendaAPrazo;
                                haver.Caixa = Sistema.UltimoCaixa;
                                haver.ColocarNaFilaReplicacao = true;
                                haver.EmpresaId = Sistema.IdEmpresa;

                                // FinalizarQuitacao copies this value into ValorHaverGerado when
                                // it is positive. The back-office posting inserts a
                                // HAVER_ADIANTAMENTO row only when a RECIBO_PAGAMENTO id was
                                // obtained.
                                quitacao.HaverGerado = haver;
                            }
                            // Also reached when the amount paid out is at least the refund. No
                            // haver is created then, and the typed amount is used as it is.
                            continuarSolicitacaoValorRecebido = true;
                        }
                        else
                        {
                            // Set before the branches. If the loop repeats, the next pass
                            // overwrites it, so only the accepted amount survives.
                            valorRecebido = valorPago;

                            // The customer paid more than owed. Depending on the two profile
                            // values, the extra becomes a haver, interest, or the operator's
                            // choice between them. With any other profile combination,
                            // continuarSolicitacaoValorRecebido stays false and the amount is
                            // asked for again.
                            if (valorPago > valorTotal)
                            {
                                // Example: 200 owed and 215 paid give an extra of 15.
                                decimal troco = valorPago - valorTotal;

                                // The profile values are compared as exact strings ("s", "n",
                                // "0"). A value such as "0.00" counts as different from "0" and
                                // selects a different branch.
                                string descontarSaldotroco = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LancarJurosQuandoEmDocumento);
                                string valorPercentualACobrarNoTroco = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorPercentualAMaisQuitarDocumento);

                                // Haver-only configuration. A "no" answer, or an extra above the
                                // 30000 limit, leaves the flag false and the amount is asked for
                                // again.
                                if (descontarSaldotroco == "s" && valorPercentualACobrarNoTroco == "0")
                                {
                                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format("Deseja lançar a diferença ({0:c}) como Haver para o cliente?",
                                        troco)) && validarValorInformado(troco, "Haver gerado"))
                                    {
                                        continuarSolicitacaoValorRecebido = true;
                                        valorRecebido = valorPago;

                                        Data.HaverAdiantamento haver = new Data.HaverAdiantamento();
                                        haver.DataHoraCPU = DateTime.Now;
                                        haver.Cliente = cliente;
                                        haver.EmpresaId = Sistema.IdEmpresa;
                                        haver.TipoDocumento = TiposDocumentoHaver.VendaAPrazo;
                                        haver.Caixa = Sistema.UltimoCaixa;
                                        haver.Tipo = TiposHaverAdiantamento.HaverDinheiro;
                                        haver.Valor = Convert.ToDouble(troco);
                                        // The new haver is created open. Unlike the refund haver,
                                        // it is not queued for replication.
                                        haver.Situacao = SituacoesNotaPrazo.Aberta;
                                        haver.ColocarNaFilaReplicacao = false;

                                        quitacao.HaverGerado = haver;
                                    }
                                }
                                else if (descontarSaldotroco == "n" && valorPercentualACobrarNoTroco != "0")
                                {
                                    // Interest-only configuration. The yes/no question is asked
                                    // first, and the 30000 check runs only after a "yes".
                                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format("Deseja lançar o valor adicional ({0:c}) como" +
                                    " juros?", troco)) && validarValorInformado(troco, "Juros"))
                                    {
                                        // The interest limit is a percentage of the net total.
                                        // Example: total 200, limit "5" means at most 10.00, so an
                                        // extra of 12 is rejected and the amount is asked for
                                        // again.
                                        if (valorTotal == 0 || (troco / valorTotal) * 100 > Decimal.Parse(valorPercentualACobrarNoTroco))
                                        {
                                            // Because valorTotal == 0 is tested first, a zero
                                            // total refuses any interest without dividing, and the
                                            // message then shows a limit of 0.00.
                                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("O valor dos juros não pode ultrapassar {0}% (R$ {1})",
                                                valorPercentualACobrarNoTroco, ((valorTotal * Decimal.Parse(valorPercentualACobrarNoTroco)) / 100).ToString("0.00")), TiposMensagem.Alerta);
                                        }
                                        else
                                        {
                                            continuarSolicitacaoValorRecebido = true;
                                            valorRecebido = valorPago;
                                            // JurosGerado is later added to val_juros in the
                                            // RECIBO_PAGAMENTO insert and to the interest line of
                                            // the settled-notes statement.
                                            quitacao.JurosGerado = Convert.ToDouble(troco);
                                        }
                                    }
                                }
                                else if (descontarSaldotroco == "s" && valorPercentualACobrarNoTroco != "0")
                                {
                                    // Both haver and interest are configured, so the operator
                                    // chooses between them for this extra amount.
                                    string msg_troco = string.Format("Se confirmada esta operação, o valor adicional (R$ {0}) poderá ser lançado como crédito" +
                                        " para o cliente (“Haver”), ou como juros.\r\n\r\nSelecione a opção apropriada.", troco.ToString("0.00"));

                                    List<CaracteristicasBotao> listaBotoes = new List<CaracteristicasBotao>();
                                    listaBotoes.Add(new CaracteristicasBotao() { Id = 1, Caption = "Crédito/Haver", TeclaAtalho = System.Windows.Input.Key.F1, LarguraBotao = 135 });
                                    listaBotoes.Add(new CaracteristicasBotao() { Id = 2, Caption = "Juros", TeclaAtalho = System.Windows.Input.Key.F2, LarguraBotao = 120 });
                                    listaBotoes.Add(new CaracteristicasBotao() { Id = 3, Caption = "Cancelar", TeclaAtalho = System.Windows.Input.Key.Escape, LarguraBotao = 120, NomeArquivoImagem = "Cancelar48.png" });

                                    // The dialog returns the Id of the pressed button. Cancelar
                                    // (3), or any other value, matches neither branch below, so
                                    // the flag stays false and the amount is asked for again.
                                    var respostaDialog = CacheDados.ComunicacaoUsuario.ApresentarMensagemTresBotoesPersonalizados(labelNotas, msg_troco, TiposMensagem.PerguntaSimNao, false, listaBotoes);

                                    //escolhido Haver
                                    if (respostaDialog == 1 && validarValorInformado(troco, "Haver gerado"))
                                    {
                                        continuarSolicitacaoValorRecebido = true;

                                        Data.HaverAdiantamento haver = new Data.HaverAdiantamento();
                                        haver.DataHoraCPU = DateTime.Now;
                                        haver.Cliente = cliente;
                                        haver.EmpresaId = Sistema.IdEmpresa;
                                        haver.TipoDocumento = TiposDocumentoHaver.VendaAPrazo;
                                        haver.Caixa = Sistema.UltimoCaixa;
                                        haver.Tipo = TiposHaverAdiantamento.HaverDinheiro;
                                        haver.Valor = Convert.ToDouble(troco);
                                        haver.Situacao = SituacoesNotaPrazo.Aberta;
                                        haver.ColocarNaFilaReplicacao = false;

                                        quitacao.HaverGerado = haver;
                                        valorRecebido = valorPago;
                                    }
                                    //escolhido Juros
                                    else if (respostaDialog == 2 && validarValorInformado(troco, "Juros"))
                                    {
                                        // Same percentage cap and zero-total refusal as the
                                        // interest-only branch.
                                        if (valorTotal == 0 || (troco / valorTotal) * 100 > Decimal.Parse(valorPercentualACobrarNoTroco))
                                        {
                                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("O valor dos juros não pode ultrapassar {0}%" +
                                                " (R$ {1})", valorPercentualACobrarNoTroco, ((valorTotal * Decimal.Parse(valorPercentualACobrarNoTroco)) / 100).ToString("0.00")), TiposMensagem.Alerta);
                                        }
                                        else
                                        {
                                            continuarSolicitacaoValorRecebido = true;
                                            quitacao.JurosGerado = Convert.ToDouble(troco);
                                            valorRecebido = valorPago;
                                        }
                                    }
                                }
                            }
                            else if (valorPago == valorTotal)
                            {
                                // Exact payment: no haver, interest, debit or discount is
                                // produced.
                                continuarSolicitacaoValorRecebido = true;
                            }
                            else
                            {
                                //se faltar recuperar do cliente.

                                decimal diferencaValor = valorTotal - valorPago;

                                // The shortfall is handled by a parallel pair of profiles.
                                // Example: 200 owed and 180 paid leave 20 to become a debit or a
                                // discount.
                                string cobrarValor = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LancarDescontoQuandoEmDocumento);
                                string valorPercentualDescontoDocumento = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorDescontoQuandoQuitacao);

                                // Debit-only configuration. No cap applies to the debit, and
                                // declining it asks for the amount again.
                                if (cobrarValor == "s" && valorPercentualDescontoDocumento == "0")
                                {
                                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format("Deseja lançar a diferença ({0:c}) como Débito para" +
                                        " o cliente?", diferencaValor)))
                                    {
                                        Data.HaverAdiantamento haver = new Data.HaverAdiantamento();
                                        haver.DataHoraCPU = DateTime.Now;
                                        haver.Cliente = cliente;
                                        haver.EmpresaId = Sistema.IdEmpresa;
                                        haver.TipoDocumento = TiposDocumentoHaver.VendaAPrazo;
                                        haver.Caixa = Sistema.UltimoCaixa;
                                        // Tipo Adiantamento marks this as a debit owed by the
                                        // customer. The back-office posting writes it with
                                        // tipo_modalidade "A".
                                        haver.Tipo = TiposHaverAdiantamento.Adiantamento;
                                        haver.Valor = Convert.ToDouble(diferencaValor);
                                        haver.Situacao = SituacoesNotaPrazo.Aberta;
                                        haver.ColocarNaFilaReplicacao = false;

                                        // When the settled documents include an extrato,
                                        // EfetivarQuitacaoDocumentosCliente also creates a new
                                        // EXTRATO row for this debit and links the debit to it.
                                        quitacao.AdiantamentoGerado = haver;

                                        continuarSolicitacaoValorRecebido = true;
                                        valorRecebido = valorPago;
                                    }
                                }
                                else if (cobrarValor == "n" && valorPercentualDescontoDocumento != "0")
                                {
                                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Deseja lançar a diferença ({0:c}) como" +
                                        " desconto?", diferencaValor)))
                                    {
                                        // The discount is capped the same way, as a percentage of
                                        // the net total. Example: total 400 with limit "2" allows
                                        // at most 8.00.
                                        if ((diferencaValor / valorTotal) * 100 > Decimal.Parse(valorPercentualDescontoDocumento))
                                        {
                                            // Shown when the discount is over the cap. The flag
                                            // stays false and the amount is asked for again.
                                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("O valor do desconto não pode ultrapassar {0}%" +
                                                " (R$ {1})", valorPercentualDescontoDocumento, ((Decimal.Parse(valorPercentualDescontoDocumento) * valorTotal) / 100).ToString("0.00")), TiposMensagem.Alerta);
                                        }
                                        else
                                        {
                                            // DescontoGerado is later added to val_desconto in the
                                            // RECIBO_PAGAMENTO insert and shown as a discount line
                                            // on the statement.
                                            quitacao.DescontoGerado = Convert.ToDouble(diferencaValor);
                                            continuarSolicitacaoValorRecebido = true;
                                            valorRecebido = valorPago;
                                        }
                                    }
                                }
                                else if (cobrarValor == "s" && valorPercentualDescontoDocumento != "0")
                                {
                                    // The second placeholder explains what the debit becomes: a
                                    // new extrato when an extrato is being settled, otherwise an
                                    // adiantamento/vale.
                                    string msg_troco = String.Format("Se confirmada esta operação, o valor restante (R$ {0}) poderá ser lançado como débito " +
                                    "para o cliente ({1}) ou como desconto.\r\n\r\nSelecione a opção apropriada.", diferencaValor.ToString("0.00"),
                                    contemExtrato ? "nesse caso será gerado um novo extrato" : "“Adiantamento/Vale”");

                                    List<CaracteristicasBotao> listaBotoes = new List<CaracteristicasBotao>();
                                    listaBotoes.Add(new CaracteristicasBotao() { Id = 1, Caption = "Débito", TeclaAtalho = System.Windows.Input.Key.F1, LarguraBotao = 120 });
                                    listaBotoes.Add(new CaracteristicasBotao() { Id = 2, Caption = "Desconto", TeclaAtalho = System.Windows.Input.Key.F2, LarguraBotao = 120 });
                                    listaBotoes.Add(new CaracteristicasBotao() { Id = 3, Caption = "Cancelar", TeclaAtalho = System.Windows.Input.Key.Escape, LarguraBotao = 120, NomeArquivoImagem = "Cancelar48.png" });

                                    var respostaDialog = CacheDados.ComunicacaoUsuario.ApresentarMensagemTresBotoesPersonalizados(labelNotas, msg_troco, TiposMensagem.PerguntaSimNao, false, listaBotoes);


                                    //escolhido Débito
                                    if (respostaDialog == 1)
                                    {
                                        Data.HaverAdiantamento haver = new Data.HaverAdiantamento();
                                        haver.DataHoraCPU = DateTime.Now;
                                        haver.Cliente = cliente;
                                        haver.EmpresaId = Sistema.IdEmpresa;
                                        haver.TipoDocumento = TiposDocumentoHaver.VendaAPrazo;
                                        haver.Caixa = Sistema.UltimoCaixa;
                                        haver.Tipo = TiposHaverAdiantamento.Adiantamento;
                                        haver.Valor = Convert.ToDouble(diferencaValor);
                                        haver.Situacao = SituacoesNotaPrazo.Aberta;
                                        haver.ColocarNaFilaReplicacao = false;

                                        quitacao.AdiantamentoGerado = haver;

                                        continuarSolicitacaoValorRecebido = true;
                                        valorRecebido = valorPago;
                                    }
                                    //escolhido Desconto
                                    else if (respostaDialog == 2)
                                    {
                                        if ((diferencaValor / valorTotal) * 100 > Decimal.Parse(valorPercentualDescontoDocumento))
                                        {
                                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("O valor do desconto não pode ultrapassar {0}%" +
                                                " (R$ {1})", valorPercentualDescontoDocumento, ((Decimal.Parse(valorPercentualDescontoDocumento) * valorTotal) / 100).ToString("0.00")), TiposMensagem.Alerta);
                                        }
                                        else
                                        {
                                            quitacao.DescontoGerado = Convert.ToDouble(diferencaValor);
                                            continuarSolicitacaoValorRecebido = true;
                                            valorRecebido = valorPago;
                                        }
                                    }
                                }
                            }
                        }
                    }

                }
            }

            // Every path that reaches this point, from either branch, shares the observation
            // prompt and the final setup below.
            bool cancelarOperacao = false;
            RetornoComunicacaoUsuario ret;
            // Cancelling the observation prompt only exits when the operator confirms. Otherwise
            // the prompt is shown again.
            do
            {
                cancelarOperacao = false;
                // ret is declared outside the loop because its result is checked again after the
                // loop.
                ret = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico(Util.ApplicationName, "Observação da quitação");
                if (ret.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                {
                    cancelarOperacao = !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação de quitação?",
                        TiposMensagem.PerguntaSimNao);
                }
            } while (cancelarOperacao);

            // Only reached with an unsuccessful ret when the operator confirmed the cancellation.
            if (ret.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                return null;

            // The observation is cut to 96 characters.
            quitacao.Observacao = Util.SubstringEx(ret.Conteudo.ToString(), 96).ToString();

            quitacao.DataHoraCPU = DateTime.Now;
            quitacao.Caixa = Sistema.UltimoCaixa;
            quitacao.Devolucao = chequesDevolvidos;
            // The current fiscal printer data and its movement date are captured here, when the
            // settlement is created, not when it is completed.
            quitacao.ECF = ComunicacaoECF.DadosECFAtual;
            quitacao.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
            quitacao.EmAndamento = true;

            // Assigned even for refunds and zero-value settlements, which are completed right
            // below and then return null.
            PDV.QuitacaoAtual = quitacao;

            // Refunds and zero-value settlements are completed immediately and return null. Only a
            // positive amount to be received returns the quitação, which then goes on to payment
            // collection.
            if (chequesDevolvidos || valorRecebido == 0)
            {
                // Refunds are stored as negative values. Example: 150 paid out gives ValorTotal
                // -150, which FinalizarQuitacao negates again to print a sangria of 150. For a
                // zero-value settlement, ValorTotal is not assigned here.
                if (chequesDevolvidos)
                    quitacao.ValorTotal = Convert.ToDouble(valorCalculado * -1);

                // Reports are printed only after a successful back-office posting. On failure the
                // posting has already shown an error, and null is still returned.
                if (FinalizarQuitacao(quitacao))
                {
                    ImprimirRelatoriosQuitacao(quitacao);
                }

                return null;
            }
            else
            {
                // Only a positive amount to collect reaches this point. It is stored as a double
                // for the payment step.
                quitacao.ValorTotal = Convert.ToDouble(valorRecebido);
            }

            return quitacao;
        }

        /// <summary>
        /// Posts to the back office first. Only on success is the local record saved and the fiscal
        /// printer receipt (or sangria for refunds) issued. A printer failure does not undo the
        /// back-office posting; it only sets OcorreuErroImpressaoComprovante.
        /// </summary>
        internal static bool FinalizarQuitacao(Data.Quitacao quitacao)
        {
            // May prompt for the responsible employee. This is done before posting because the
            // employee's id is written into the receipt rows.
            quitacao = IdentificarFuncionarioResponsavel(quitacao);

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Efetivando quitação");

            // The posting shows its own error message. Here the status indicator is just hidden,
            // and EmAndamento stays true.
            if (!EfetivarQuitacaoDocumentosCliente(quitacao))
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return false;
            }

            quitacao.EmAndamento = false;
            quitacao.Efetivada = true;

            if (!Util.IsNullOrEmpty(quitacao.Pagamentos))
                FormaPagamento.AtribuirTrocoPorFormasPagamento(quitacao.Pagamentos.ToList(), quitacao.ValorTotal);

            if (quitacao.HaverGerado != null && quitacao.HaverGerado.Valor > 0)
            {
                quitacao.ValorHaverGerado = quitacao.HaverGerado.Valor;
            }

            // Called as soon as the back-office posting succeeds, before any printing, so it also
            // runs when printing later fails.
            Caixa.SalvarQuitacaoCaixa(quitacao);

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo comprovante de quitação");

            bool emitiuComprovanteRecebimentoNaoFiscalEspecifico = false;

            // With ValorTotal 0 nothing is printed, and the DAO.Salvar call inside the printing
            // branch is not reached.
            if (quitacao.ValorTotal != 0)
            {
                bool sucessoRecebimento = false;

                // Refund: the stored negative total is negated back, so -150 prints a sangria of
                // 150. A receipt prints the non-fiscal document against
                // IndiceTotalizadorNaoFiscalECFQuitacao with the collected payments.
                if (quitacao.Devolucao)
                    sucessoRecebimento = ComunicacaoECF.EmitirSangria(quitacao.ValorTotal * -1, false);
                else
                    sucessoRecebimento = ComunicacaoECF.ImprimirRecebimentoNaoFiscal(
                        quitacao.ValorTotal, quitacao.Pagamentos.ToList(),
                        IndiceTotalizadorNaoFiscalECFQuitacao, "RECEBIMENTO DE CLIENTE", out emitiuComprovanteRecebimentoNaoFiscalEspecifico).SucessoComando;

                // A printer failure skips the counters, DAO.Salvar and the deposit sangria, and
                // only sets OcorreuErroImpressaoComprovante. ImprimirRelatoriosQuitacao later
                // checks that flag.
                if (sucessoRecebimento)
                {
                    // The COO/CONF counters come from the last open non-fiscal document when it is
                    // available. Otherwise they are read from the printer, and they stay unset if
                    // the read fails.
                    if (quitacao.NumeroCOO <= 0)
                    {
                        if (Sistema.UltimoRegistroDocumentoECFAberto != null && Sistema.UltimoRegistroDocumentoECFAberto.ContadorOrdemOperacao > 0 &&
                            Sistema.UltimoRegistroDocumentoECFAberto.Tipo == TiposDocumentoECF.CupomNaoFiscal)
                        {
                            quitacao.NumeroCOO = Sistema.UltimoRegistroDocumentoECFAberto.ContadorOrdemOperacao;
                        }
                        else
                        {
                            int coo = 0;
                            if (ComunicacaoECF.ObterContadorOrdemOperacao(ref coo, false))
                                quitacao.NumeroCOO = coo;
                        }
                    }

                    if (quitacao.NumeroCONF <= 0)
                    {
                        if (Sistema.UltimoRegistroDocumentoECFAberto != null && Sistema.UltimoRegistroDocumentoECFAberto.ContadorOperacaoNaoFiscal > 0 &&
                            Sistema.UltimoRegistroDocumentoECFAberto.Tipo == TiposDocumentoECF.CupomNaoFiscal)
                        {
                            quitacao.NumeroCONF = Sistema.UltimoRegistroDocumentoECFAberto.ContadorOperacaoNaoFiscal;
                        }
                        else
                        {
                            int conf = 0;
                            if (ComunicacaoECF.ObterContadorOperacaoNaoFiscal(ref conf, false))
                                quitacao.NumeroCONF = conf;
                        }
                    }

                    // Records whether the printer call issued the specific non-fiscal receipt, as
                    // reported through its out parameter.
                    quitacao.EmitiuComprovanteRecebimentoNaoFiscalEspecifico = emitiuComprovanteRecebimentoNaoFiscalEspecifico;

                    // Saved after COO and CONF are filled, so the persisted record carries the
                    // printer counters.
                    DAO.Salvar(quitacao);

                    if (!quitacao.Devolucao)
                    {
                        // When a deposit account is configured, the net cash received is moved out
                        // through a sangria linked to this receipt. Problems are reported but do
                        // not fail the settlement.
                        int idContaCorrente = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ContaCorrenteDepositoDinheiroRecebimento));

                        // A zero or negative id, including an unset or non-numeric profile, turns
                        // the deposit off.
                        if (idContaCorrente > 0)
                        {
                            // The net cash received after change is what gets moved to the deposit
                            // account; nothing is moved when it is not positive.
                            double valorDepositarEmDinheiro = PDV.ObterValorRecebidoDinheiroLiquido(quitacao.Pagamentos, quitacao.ItensTroco);

                            if (valorDepositarEmDinheiro > 0)
                            {
                                string erro = string.Empty;
                                // The account must exist locally. Otherwise only the error message
                                // is shown, and the settlement stays successful.
                                Data.ContaCorrente conta = ContaCorrente.RecuperarPorId(idContaCorrente);

                                if (conta == null)
                                    erro = string.Format("Não foi encontrada a conta corrente com código {0}, configurada nos parâmetros do sistema", idContaCorrente);
                                else
                                {
                                    Data.TipoRetirada tipoRetirada = Caixa.RecuperarTipoRetiradaPorId(1);

                                    if (tipoRetirada == null)
                                        erro = "Não foi encontrado o tipo de retirada referente às sangrias em Dinheiro";
                                    else
                                    {
                                        Data.Sangria sangria = new Data.Sangria();
                                        sangria.Caixa = Sistema.UltimoCaixa;
                                        sangria.ContaCorrente = conta;
                                        sangria.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
                                        sangria.DataHoraCPU = DateTime.Now;
                                        sangria.Funcionario = Sistema.UltimoCaixa.ResponsavelAtual;
                                        // The sangria observation is cut to 100 characters, while
                                        // the settlement's own observation was already limited to
                                        // 96.
                                        sangria.Observacao = Util.SubstringEx(quitacao.Observacao, 100);
                                        sangria.Valor = valorDepositarEmDinheiro;
                                        sangria.TipoRetirada = tipoRetirada;
                                        // Links the withdrawal to the receipt id that
                                        // EfetivarQuitacaoDocumentosCliente assigned to IdRecibo.
                                        sangria.IdReciboQuitacaoOrigem = quitacao.IdRecibo;

                                        // The withdrawal is printed first and then saved as a cash
                                        // movement.
                                        ComunicacaoECF.ImprimirSangria(sangria.Valor);

                                        Caixa.SalvarMovimentoCaixa(sangria, false);
                                    }
                                }

                                // Only an account or withdrawal-type lookup failure fills erro;
                                // the settlement still returns true.
                                if (!Util.IsNullOrTrimEmpty(erro))
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gerar a sangria referente ao valor recebido em dinheiro\r\n\r\nMotivo: " + erro, TiposMensagem.Erro);
                            }
                        }
                    }
                }
                else
                    quitacao.OcorreuErroImpressaoComprovante = true;
            }

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return true;
        }

        /// <summary>
        /// Prints the management receipts for a completed settlement and, when configured, shows
        /// the statement of settled notes. It is called only after FinalizarQuitacao succeeded.
        /// </summary>
        internal static void ImprimirRelatoriosQuitacao(Data.Quitacao quitacao)
        {
            // Receipts are only reprinted when the fiscal receipt printed. The statement of
            // settled notes is decided separately and only covers non-cheque, non-haver documents.
            if (!quitacao.OcorreuErroImpressaoComprovante)
            {
                bool exibirMensagemImpressao = false;

                // A missing or non-numeric profile yields 0 copies.
                int qtdeVias = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroViasQuitacao));

                // The count comes from a profile. With 0 copies the loop does not run, and no
                // status is shown for it.
                for (int i = 0; i < qtdeVias; i++)
                {
                    // One status indicator covers both copy loops; it is shown at the first copy
                    // of either kind.
                    if (!exibirMensagemImpressao)
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo comprovante de quitação");
                        exibirMensagemImpressao = true;
                    }

                    Caixa.ImprimirRelatorioGerencialQuitacao(quitacao);
                }

                if (quitacao.HaverGerado != null)
                {
                    // Haver copies follow their own profile and are printed only when the
                    // settlement produced a haver.
                    int qtdeViasHaver = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroViasHaverAdiantamento));

                    for (int i = 0; i < qtdeViasHaver; i++)
                    {
                        if (!exibirMensagemImpressao)
                        {
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo comprovante de quitação");
                            exibirMensagemImpressao = true;
                        }

                        Caixa.ImprimirRelatorioGerencialHaverAdiantamento(quitacao.HaverGerado, true);
                    }
                }

                // Hidden only when it was shown, so a run that printed nothing does not touch the
                // indicator.
                if (exibirMensagemImpressao)
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }

            // Decided independently of the printer flag above, so the statement can be shown even
            // when the fiscal receipt failed.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QuitacaoGerarComprovanteRequisicoesBaixadas) == "s")
            {
                // Example: a settlement of only CHQ and HAV documents has no note to list, so no
                // statement is shown.
                if (quitacao.DocumentosQuitacao.Any(d => d.Documento != "CHQ" && d.Documento != "HAV"))
                {
                    // Errors from the statement are caught and shown here rather than passed to
                    // the caller, because the settlement is already posted and saved at this
                    // point.
                    try
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarRelatorioNotasPrazoQuitadas(quitacao);
                    }
                    catch (Exception ex)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível emitir o extrato de notas quitadas.\r\n\r\nDetalhes: " + Util.GetExceptionDetails(ex), TiposMensagem.Erro);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only for the exact combination "n", "0", "n", "0". Any other value, for
        /// example interest set to "s", allows a custom amount.
        /// </summary>
        private static bool permitirInformarValorPagar()
        {
            string cobrarJuros = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LancarJurosQuandoEmDocumento);
            string valorPercentualJuros = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorPercentualAMaisQuitarDocumento);
            string cobrarDesconto = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LancarDescontoQuandoEmDocumento);
            string valorPercentualDescontoDocumento = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorDescontoQuandoQuitacao);

            // Typing a custom amount is only allowed when some interest or discount handling is
            // configured.
            if (cobrarJuros == "n" && valorPercentualJuros == "0" && cobrarDesconto == "n" && valorPercentualDescontoDocumento == "0")
                return false;

            return true;
        }

        /// <summary>
        /// Checks a generated haver or interest amount against a fixed limit. 30000 itself is
        /// accepted and 30000.01 is refused.
        /// </summary>
        private static bool validarValorInformado(decimal valor, string tipoQuitacao)
        {
            // Haver or interest amounts above 30000 are refused, and the caller asks again.
            if (valor > 30000)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O valor do {0} não pode ultrapassar R$ 30000,00", tipoQuitacao));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Settles cheques handed out as change in another operation. The first non-null of venda,
        /// receita, quitacao, trocaFormasPgto and adiantamento provides the log label, the employee
        /// and the observation; with all of them null these stay empty. Returns the posted
        /// quitação, or null on failure.
        /// </summary>
        public static Data.Quitacao EfetivarQuitacaoChequesUsadosComoTroco(List<DocumentoQuitacaoPostoFacil> chequesUsadosTroco, Data.Venda venda,
            Data.Receita receita, Data.Quitacao quitacao, Data.TrocaFormasPagamento trocaFormasPgto, Data.HaverAdiantamento adiantamento)
        {
            string tipoOperacao = string.Empty;
            int idOperacao = 0;
            string obsChequesEmitidos = string.Empty;

            // Own-issued cheques are coded CHQ_EMIT. Only when at least one is present is an
            // observation text built; it ends up in CHEQUE_EMITIDO.OBSERVACAO.
            bool usarChequesEmitidos = chequesUsadosTroco.Any(c => c.Documento == "CHQ_EMIT");

            Data.Funcionario funcionario = null;

            // The branches are tested in order, so if several operations are passed, only the
            // first non-null one is used.
            if (venda != null)
            {
                tipoOperacao = "VENDA";
                idOperacao = venda.Id;
                funcionario = Venda.ObterAtendenteReferentePrimeiroItemVenda(venda);

                if (usarChequesEmitidos)
                    obsChequesEmitidos = Pagamento.ObterTextoObservacaoChequeTroco(venda, null, null, null, null);
            }
            else if (receita != null)
            {
                tipoOperacao = "RECEITA";
                idOperacao = receita.Id;
                funcionario = receita.Funcionario;

                if (usarChequesEmitidos)
                    obsChequesEmitidos = Pagamento.ObterTextoObservacaoChequeTroco(null, receita, null, null, null);
            }
            else if (quitacao != null)
            {
                tipoOperacao = "QUITAÇÃO";
                idOperacao = quitacao.Id;
                funcionario = quitacao.Funcionario;

                if (usarChequesEmitidos)
                    obsChequesEmitidos = Pagamento.ObterTextoObservacaoChequeTroco(null, null, quitacao, null, null);
            }
            else if (trocaFormasPgto != null)
            {
                tipoOperacao = "TROCA DE FORMAS DE PAGAMENTO";
                idOperacao = trocaFormasPgto.Id;
                funcionario = trocaFormasPgto.Funcionario;

                if (usarChequesEmitidos)
                    obsChequesEmitidos = Pagamento.ObterTextoObservacaoChequeTroco(null, null, null, trocaFormasPgto, null);
            }
            else if (adiantamento != null)
            {
                tipoOperacao = "ADIANTAMENTO/VALE";
                idOperacao = adiantamento.Id;
                funcionario = adiantamento.Funcionario;

                if (usarChequesEmitidos)
                    obsChequesEmitidos = Pagamento.ObterTextoObservacaoChequeTroco(null, null, null, null, adiantamento);
            }

            // The flag is set before posting and cleared after, so a crash in between is detected
            // at the next start by VerificarQuitacaoChequesPendente.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ExisteQuitacaoChequesPendentesUltimaOperacao, "1");

            // This quitação gets no Cliente, observation or ECF data; it only carries the cheques,
            // the cash register, the employee and the total.
            Data.Quitacao quitacaoCheques = new Data.Quitacao();
            quitacaoCheques.Caixa = Sistema.UltimoCaixa;
            quitacaoCheques.DocumentosQuitacao = chequesUsadosTroco;
            quitacaoCheques.Funcionario = funcionario;
            // The total is rounded to cents before converting to double.
            quitacaoCheques.ValorTotal = (double)Math.Round(chequesUsadosTroco.Sum(c => c.ValorTotal), 2);

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Efetivando quitação dos cheques");

            // The observation is passed through to the posting, which truncates it to the column
            // length it reads from the back office.
            bool sucesso = EfetivarQuitacaoDocumentosCliente(quitacaoCheques, obsChequesEmitidos);

            // Cleared whether or not the posting succeeded. The startup warning therefore appears
            // only if the process stopped between these two writes; an ordinary failure is
            // reported right below.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ExisteQuitacaoChequesPendentesUltimaOperacao, "0");
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (!sucesso)
            {
                // The log names the originating operation, and adds its id only when it is
                // positive.
                Util.GerarLog(TiposLog.Erro, "Houve um erro na quitação dos cheques que seriam usados como troco nesta operação (" + tipoOperacao + (idOperacao > 0 ? " ID = " + idOperacao : string.Empty) + ")");

                // The message says the cheques must be settled by hand in the back office. The
                // caller receives null.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("ATENÇÃO! Não foi possível efetivar a quitação do(s) cheque(s) selecionado(s).\r\n\r\nSerá necessário fazer a quitação manualmente no PFWin!", TiposMensagem.Alerta);
                return null;
            }

            return quitacaoCheques;
        }

        /// <summary>
        /// Cheque-change settlements print the same management report as regular ones.
        /// </summary>
        public static void ImprimirComprovantesQuitacaoChequesTerceiros(Data.Quitacao quitacao)
        {
            Caixa.ImprimirRelatorioGerencialQuitacao(quitacao);
        }

        /// <summary>
        /// Efetiva a quitação de documentos de um cliente.
        /// </summary>
        public static bool EfetivarQuitacaoDocumentosCliente(Data.Quitacao quitacao)
        {
            // Passes no observation, so the column-length query is never added and own-issued
            // cheques receive no OBSERVACAO.
            return EfetivarQuitacaoDocumentosCliente(quitacao, null);
        }

        /// <summary>
        /// Posts a settlement to the back office. The document mix decides which sequence ids to
        /// fetch in one batch; then INSERTs for receipts, haver/debit and extrato are built,
        /// followed by UPDATEs that point each document at its receipt. All of them go to
        /// ExecutarComandosTransacionados. Returns false, after logging and telling the operator,
        /// on any exception.
        /// </summary>
        public static bool EfetivarQuitacaoDocumentosCliente(Data.Quitacao quitacao, string obsChequesTroco)
        {
            try
            {
                // Each id stays 0 when its query is not part of the batch. A 0 idReciboPagamento
                // later suppresses the haver/debit insert.
                int idReciboPagamento = 0, idReciboChequeEmitido = 0, proximoIdExtrato = 0;

                bool quitacaoNotaPrazo, quitacaoChequeDevolvido, quitacaoChequeTerceiro, quitacaoChequeProprio, contemExtrato;
                DateTime dataVencimentoExtrato;

                // quitacaoNotaPrazo receives the flag for "any document other than CHQ, CHQ_PAV or
                // CHQ_EMIT". Example: HAV plus CHQ sets both quitacaoNotaPrazo and
                // quitacaoChequeDevolvido, so both kinds of receipt are created.
                analisarListaDocumentosQuitados(quitacao.DocumentosQuitacao, out quitacaoChequeDevolvido, out quitacaoChequeTerceiro, out quitacaoNotaPrazo,
                    out quitacaoChequeProprio, out contemExtrato, out dataVencimentoExtrato);

                // A new extrato is only created when an extrato was settled and the shortfall
                // became a debit (adiantamento). The debit haver is then linked to the new
                // extrato.
                bool gerarExtrato = contemExtrato && quitacao.AdiantamentoGerado != null;

                // Each index is the position, in the returned DataSet, of the result table for its
                // query. They stay -1 when the query is not added, and are assigned in the same
                // order the queries are concatenated.
                int indexPKReciboPagamento = -1,
                    indexPKReciboPgtoChequeEmitido = -1,
                    indexPKReciboJuros = -1, indexTamanhoObsChequeEmitido = -1,
                    indexPKExtrato = -1;

                // Incremented once for each query appended, so that it always equals the table
                // index of the most recent query.
                int contadorRetorno = -1;
                // The batch is built as a single string, and every SELECT produces one table in
                // the returned DataSet.
                string comandosSqlPesquisa = string.Empty;

                if (quitacaoNotaPrazo)
                {
                    // The separator goes only between queries, so the first query is added without
                    // one.
                    if (!Util.IsNullOrTrimEmpty(comandosSqlPesquisa))
                        comandosSqlPesquisa += PDV.ComunicacaoRetaguarda.SeparadorComandos + "\r\n";

                    // Example: with notes, bounced cheques and a new extrato, the tables are 0
                    // receipt id, 1 cheque receipt id, 2 profile values and 3 extrato id.
                    comandosSqlPesquisa += "SELECT * FROM sp_gen_recibo_pagamento_id";
                    contadorRetorno++;
                    indexPKReciboPagamento = contadorRetorno;
                }

                // Bounced and third-party cheques share one RECIBO_PAG_CHEQUE id, so a settlement
                // holding both gets a single cheque receipt.
                if (quitacaoChequeDevolvido || quitacaoChequeTerceiro)
                {
                    if (!Util.IsNullOrTrimEmpty(comandosSqlPesquisa))
                        comandosSqlPesquisa += PDV.ComunicacaoRetaguarda.SeparadorComandos + "\r\n";

                    comandosSqlPesquisa += "SELECT * FROM sp_gen_recibo_pag_cheque_id";
                    contadorRetorno++;
                    indexPKReciboPgtoChequeEmitido = contadorRetorno;
                }

                // The account ids are used only in the RECIBO_PAGAMENTO insert, but the query is
                // also added when only bounced cheques are settled.
                if (quitacaoNotaPrazo || quitacaoChequeDevolvido)
                {
                    // The "d" format writes each profile enum as its underlying integer, producing
                    // a list such as "a,b,c" for the IN clause.
                    string idsPerfis = string.Empty;

                    if (idsPerfis.Length > 0) idsPerfis += ",";
                    idsPerfis += PerfisLogicos.ContaReceitaJuros.ToString("d");

                    if (idsPerfis.Length > 0) idsPerfis += ",";
                    idsPerfis += PerfisLogicos.ContaDespesaDesconto.ToString("d");

                    if (idsPerfis.Length > 0) idsPerfis += ",";
                    idsPerfis += PerfisLogicos.ContaReceitaAcrescimo.ToString("d");

                    if (!Util.IsNullOrTrimEmpty(comandosSqlPesquisa))
                        comandosSqlPesquisa += PDV.ComunicacaoRetaguarda.SeparadorComandos + "\r\n";

                    // The three account ids for interest, discount and surcharge come from
                    // back-office profiles. They are fetched in the same batch as the sequence
                    // ids.
                    comandosSqlPesquisa += "SELECT perfil_rede_id,valor FROM perfil_rede WHERE perfil_rede_id" +
                        (idsPerfis.Contains(',') ? " IN (" + idsPerfis + ")" : "=" + idsPerfis);

                    contadorRetorno++;
                    indexPKReciboJuros = contadorRetorno;
                }

                // Added only when own-issued cheques are settled, an observation is present, and
                // the length has not been cached yet, so the query runs at most until a non-zero
                // length is stored.
                if (quitacaoChequeProprio && tamanhoCampoObsChequeTrocoPFWin == 0 && !Util.IsNullOrTrimEmpty(obsChequesTroco))
                {
                    if (!Util.IsNullOrTrimEmpty(comandosSqlPesquisa))
                        comandosSqlPesquisa += PDV.ComunicacaoRetaguarda.SeparadorComandos + "\r\n";

                    // Reads the declared character length of CHEQUE_EMITIDO.OBSERVACAO from the
                    // database's system tables.
                    comandosSqlPesquisa += "SELECT f.RDB$CHARACTER_LENGTH FROM RDB$RELATION_FIELDS r LEFT JOIN RDB$FIELDS f ON r.RDB$FIELD_SOURCE = f.RDB$FIELD_NAME WHERE r.RDB$RELATION_NAME='CHEQUE_EMITIDO' AND r.RDB$FIELD_NAME = 'OBSERVACAO'";
                    contadorRetorno++;
                    indexTamanhoObsChequeEmitido = contadorRetorno;
                }

                // An extrato id is fetched only when an extrato is settled together with a new
                // debit.
                if (gerarExtrato)
                {
                    if (!Util.IsNullOrTrimEmpty(comandosSqlPesquisa))
                        comandosSqlPesquisa += PDV.ComunicacaoRetaguarda.SeparadorComandos + "\r\n";

                    comandosSqlPesquisa += "SELECT * FROM sp_gen_extrato_id";
                    contadorRetorno++;
                    indexPKExtrato = contadorRetorno;
                }

                // result stays null when no query was built. Every read below is guarded by the
                // same flag or index that added its query.
                DataSet result = null;

                // All ids and profile values come back in one round trip.
                if (!Util.IsNullOrTrimEmpty(comandosSqlPesquisa))
                    result = PDV.ComunicacaoRetaguarda.ObterDados(comandosSqlPesquisa);

                if (quitacaoNotaPrazo)
                {
                    // The helper reads the next id from the table at the given index; the table
                    // name is passed along with it.
                    idReciboPagamento = SQLUtil.TratarRetornoProximoIdTabela(result, indexPKReciboPagamento, "RECIBO_PAGAMENTO");
                    quitacao.IdRecibo = idReciboPagamento;
                    quitacao.QuitacaoCheques = false;
                }

                // Runs after the note-receipt block. When notes and cheques are settled together,
                // IdRecibo ends up holding the cheque receipt id and QuitacaoCheques is true.
                if (quitacaoChequeDevolvido || quitacaoChequeTerceiro)
                {
                    idReciboChequeEmitido = SQLUtil.TratarRetornoProximoIdTabela(result, indexPKReciboPgtoChequeEmitido, "RECIBO_PAG_CHEQUE");
                    quitacao.IdRecibo = idReciboChequeEmitido;
                    quitacao.QuitacaoCheques = true;
                }

                // Any id not found stays 0, and the matching account column is then left out of
                // RECIBO_PAGAMENTO.
                int idReceitaJuros = 0, idDespesaDesconto = 0, idReceitaAcrescimo = 0;

                // The guard checks that the table exists at this index and has rows before they
                // are read.
                if (indexPKReciboJuros >= 0 && !Util.IsEmpty(result) && !Util.IsNullOrEmpty(result.Tables) && result.Tables.Count >= (indexPKReciboJuros + 1) && (!Util.IsEmpty(result.Tables[indexPKReciboJuros])) && !Util.IsNullOrEmpty(result.Tables[indexPKReciboJuros].Rows))
                {
                    foreach (DataRow dr in result.Tables[indexPKReciboJuros].Rows)
                    {
                        // Column 0 is the profile id and column 1 its value stored as text, which
                        // is converted to the account id.
                        int perfilId = dr.Field<int>(0);

                        if (perfilId == (int)PerfisLogicos.ContaReceitaJuros)
                            idReceitaJuros = Util.ToInt32(dr.Field<string>(1));
                        else if (perfilId == (int)PerfisLogicos.ContaDespesaDesconto)
                            idDespesaDesconto = Util.ToInt32(dr.Field<string>(1));
                        else if (perfilId == (int)PerfisLogicos.ContaReceitaAcrescimo)
                            idReceitaAcrescimo = Util.ToInt32(dr.Field<string>(1));
                    }
                }

                // This query is only added the first time a cheque-troco observation is present.
                // Afterwards the column length is cached in the static field for the life of the
                // process.
                if (indexTamanhoObsChequeEmitido >= 0)
                {
                    // Assumes the query returns at least one row. A null length becomes 0, which
                    // the static-field check treats as "not yet read".
                    Int16? tamanhoColunaObsChequeEmitido = result.Tables[indexTamanhoObsChequeEmitido].Rows[0].Field<Int16?>(0);
                    // From this point the static field holds the length for every later settlement
                    // in the process.
                    tamanhoCampoObsChequeTrocoPFWin = tamanhoColunaObsChequeEmitido.GetValueOrDefault();
                }

                if (gerarExtrato)
                {
                    // Used both as EXTRATO_ID in the new extrato and as the link on the debit row.
                    proximoIdExtrato = SQLUtil.TratarRetornoProximoIdTabela(result, indexPKExtrato, "EXTRATO");
                }

                // campos is reused for every statement and is cleared before each one is built.
                List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
                List<string> instrucoesSQLReciboPagamento = new List<string>();
                // The run-grouping below depends on this sort. Without it, the same table could
                // receive several partial UPDATEs, and a run could mix document types.
                List<DocumentoQuitacaoPostoFacil> documentosReferencia = ordenarDocumentosPorTipo(quitacao.DocumentosQuitacao);

                // These totals are filled for every mapped type except CHQ_EMIT and go into the
                // two receipt INSERTs.
                int qtdeDocsNota = 0, qtdeDocsHaver = 0, qtdeDocsCheque = 0, qtdeChequesTerceiros = 0;
                decimal valorDocsNota = 0, valorDocsHaver = 0, valorDocsCheque = 0, valorChequesTerceiros = 0;
                string whereConditionDocsReferencia = string.Empty;
                // MinValue means that no note-type document was seen. The debit row then falls
                // back to the cash-register date.
                DateTime dataPrimeiraNota = DateTime.MinValue;
                var chequesProprios = new List<DocumentoQuitacaoPostoFacil>();

                // An index loop is used because closing a run needs to look at the next element.
                for (var i = 0; i < documentosReferencia.Count; i++)
                {
                    DocumentoQuitacaoPostoFacil doc = documentosReferencia[i];
                    string nomeTabelaDocumentoQuitacao = null;

                    // The trimmed type code selects the back-office table that the UPDATE targets.
                    switch (doc.Documento.Trim())
                    {
                        case "REQ":
                        case "ECF":
                            nomeTabelaDocumentoQuitacao = "REQUISICAO";
                            break;

                        case "NF":
                            nomeTabelaDocumentoQuitacao = "NF_MODELO1";
                            break;

                        case "EXT":
                            nomeTabelaDocumentoQuitacao = "EXTRATO";
                            break;

                        case "BLQ":
                            nomeTabelaDocumentoQuitacao = "BOLETO";
                            break;

                        case "FRE":
                            nomeTabelaDocumentoQuitacao = "CARTA_FRETE";
                            break;

                        case "CRD":
                            nomeTabelaDocumentoQuitacao = "PARCELA_CREDIARIO";
                            break;

                        case "HAV":
                        case "VAL":
                            nomeTabelaDocumentoQuitacao = "HAVER_ADIANTAMENTO";
                            break;

                        // Own-issued cheques take no part in the run grouping or the totals; they
                        // are updated one by one after this loop.
                        case "CHQ_EMIT":
                            chequesProprios.Add(doc);
                            continue;

                        case "CHQ":
                            nomeTabelaDocumentoQuitacao = "CHEQUE_SEMFUNDO";
                            break;

                        case "CHQ_PAV":
                            nomeTabelaDocumentoQuitacao = "CHEQUE_PRE_AVISTA";
                            break;

                        // Unmapped type codes are skipped completely: they are not counted, get no
                        // WHERE condition, and get no UPDATE.
                        default:
                            continue;
                    }

                    //Incrementa totalizadores
                    if (doc.Documento == "HAV")
                    {
                        qtdeDocsHaver++;
                        valorDocsHaver = Math.Round(valorDocsHaver + doc.ValorTotal, 2);
                    }
                    else if (doc.Documento == "CHQ")
                    {
                        qtdeDocsCheque++;
                        valorDocsCheque = Math.Round(valorDocsCheque + doc.ValorTotal, 2);
                    }
                    else if (doc.Documento == "CHQ_PAV")
                    {
                        qtdeChequesTerceiros++;
                        valorChequesTerceiros = Math.Round(valorChequesTerceiros + doc.ValorTotal, 2);
                    }
                    else
                    {
                        // Every mapped type other than HAV, CHQ and CHQ_PAV counts as a note here,
                        // VAL and EXT included.
                        qtdeDocsNota++;
                        valorDocsNota = Math.Round(valorDocsNota + doc.ValorTotal, 2);

                        if (doc.DataMovimento > dataPrimeiraNota)
                            dataPrimeiraNota = doc.DataMovimento;
                    }

                    //Monta Where para o update dos documentos
                    if (!Util.IsNullOrTrimEmpty(whereConditionDocsReferencia))
                        whereConditionDocsReferencia += " OR ";

                    // Crediário installments need the requisition id plus the installment id,
                    // taken from IdDocumentoSecundario.
                    if (nomeTabelaDocumentoQuitacao == "PARCELA_CREDIARIO")
                    {
                        whereConditionDocsReferencia += string.Format("\r\n(EMPRESA_ID={0} AND REQUISICAO_ID={1} AND PARCELA_CREDIARIO_ID={2})",
                            doc.IdEmpresa, doc.IdDocumento, doc.IdDocumentoSecundario);
                    }
                    else
                    {
                        // Example: a REQ document with company 1 and id 57 adds "(EMPRESA_ID=1 AND
                        // REQUISICAO_ID=57)".
                        whereConditionDocsReferencia += string.Format("\r\n(EMPRESA_ID={0} AND {1}_ID={2})", doc.IdEmpresa, nomeTabelaDocumentoQuitacao, doc.IdDocumento);
                    }

                    // Documents are sorted by type, so one UPDATE is emitted per run of equal
                    // Documento values, and its WHERE ORs all ids of that run. Example: REQ,REQ,NF
                    // gives one UPDATE on REQUISICAO with two conditions and one on NF_MODELO1.
                    // The run ends at the last item or where the next item has a different
                    // Documento. Note that "REQ" and "ECF" differ here, so they produce separate
                    // UPDATEs even though both target REQUISICAO.
                    if (i == (documentosReferencia.Count - 1) || documentosReferencia[i + 1].Documento != doc.Documento)
                    {
                        campos.Clear();

                        // Cheque tables point to RECIBO_PAG_CHEQUE and every other table points to
                        // RECIBO_PAGAMENTO, so a HAV row, for example, receives
                        // RECIBO_PAGAMENTO_ID.
                        if (nomeTabelaDocumentoQuitacao == "CHEQUE_SEMFUNDO" || nomeTabelaDocumentoQuitacao == "CHEQUE_PRE_AVISTA")
                        {
                            campos.Add(new CampoInstrucaoSQL("EMPRESA_RECIBO_PAG_CHEQUE_ID", Sistema.Registro.IdEmpresa));
                            campos.Add(new CampoInstrucaoSQL("RECIBO_PAG_CHEQUE_ID", idReciboChequeEmitido));
                        }
                        else
                        {
                            campos.Add(new CampoInstrucaoSQL("EMPRESA_RECIBO_PAGAMENTO_ID", Sistema.Registro.IdEmpresa));
                            campos.Add(new CampoInstrucaoSQL("RECIBO_PAGAMENTO_ID", idReciboPagamento));
                        }

                        // The WHERE text is reset after each run so that the next run starts its
                        // own condition list.
                        instrucoesSQLReciboPagamento.Add(SQLUtil.ObterComandoSQL(nomeTabelaDocumentoQuitacao, campos, TiposComandoSQL.UPDATE, whereConditionDocsReferencia));
                        whereConditionDocsReferencia = string.Empty;
                    }
                }

                // One UPDATE per own-issued cheque. It marks the cheque as no longer pending and
                // stamps it with the current cash register's date, turn and PDV.
                foreach (var cheque in chequesProprios)
                {
                    campos.Clear();
                    campos.Add(new CampoInstrucaoSQL("SN_PENDENTE", "N"));
                    campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", Sistema.UltimoCaixa.DataMovimento));
                    campos.Add(new CampoInstrucaoSQL("TURNO_ID", Sistema.UltimoCaixa.Turno));
                    campos.Add(new CampoInstrucaoSQL("PDV_ID", Sistema.UltimoCaixa.NumeroPDV));
                    campos.Add(new CampoInstrucaoSQL("DAT_DEPOSITO", cheque.DataDeposito, true));
                    campos.Add(new CampoInstrucaoSQL("NOMINAL", Util.SubstringEx(cheque.NomeFavorecido, 40)));

                    // The employee is written only when the profile is "s", the column exists in
                    // the back office, and a valid employee is known.
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TrocoEmChequeVinculadoOperador) == "s" &&
                        SQLUtil.VerificarExistenciaCampoTabelaPFWin("CHEQUE_EMITIDO", "FUNCIONARIO_ID") &&
                        quitacao.Funcionario != null && quitacao.Funcionario.Id > 0)
                    {
                        campos.Add(new CampoInstrucaoSQL("FUNCIONARIO_ID", quitacao.Funcionario.Id));
                    }

                    if (!Util.IsNullOrTrimEmpty(obsChequesTroco))
                    {
                        // The observation is truncated to the cached length of the back-office
                        // column.
                        campos.Add(new CampoInstrucaoSQL("OBSERVACAO", Util.SubstringEx(obsChequesTroco, tamanhoCampoObsChequeTrocoPFWin), true));
                    }

                    instrucoesSQLReciboPagamento.Add(SQLUtil.ObterComandoSQL("CHEQUE_EMITIDO", campos,
                        TiposComandoSQL.UPDATE, string.Format("EMPRESA_ID={0} AND CHEQUE_EMITIDO_ID={1}", cheque.IdEmpresa, cheque.IdDocumento)));
                }

                string instrucaoSQLReciboPagamento = null;

                // The RECIBO_PAGAMENTO row sums up every non-cheque document settled in this
                // operation.
                if (quitacaoNotaPrazo)
                {
                    campos.Clear();
                    campos.Add(new CampoInstrucaoSQL("empresa_id", Sistema.Registro.IdEmpresa));
                    campos.Add(new CampoInstrucaoSQL("recibo_pagamento_id", idReciboPagamento));
                    campos.Add(new CampoInstrucaoSQL("empresa_pessoa_id", Sistema.Registro.ObterIdEmpresaClientes()));
                    // The customer is required here; settlements of cheques only never reach this
                    // block.
                    campos.Add(new CampoInstrucaoSQL("pessoa_id", quitacao.Cliente.Id));
                    campos.Add(new CampoInstrucaoSQL("dat_movimento", quitacao.Caixa.DataMovimento, true));
                    campos.Add(new CampoInstrucaoSQL("forma_quitacao", (int)TiposFormaQuitacao.Caixa));
                    campos.Add(new CampoInstrucaoSQL("turno_id", quitacao.Caixa.Turno));
                    campos.Add(new CampoInstrucaoSQL("pdv_id", quitacao.Caixa.NumeroPDV));
                    campos.Add(new CampoInstrucaoSQL("tipo_quitacao", "REQ"));
                    // The login is cut to 15 characters, matching the truncation in the cheque
                    // receipt.
                    campos.Add(new CampoInstrucaoSQL("usuario", Util.SubstringEx(Sistema.UsuarioAtual.Login, 15)));
                    campos.Add(new CampoInstrucaoSQL("qtd_nota_selec", qtdeDocsNota));
                    campos.Add(new CampoInstrucaoSQL("val_nota_selec", valorDocsNota));
                    campos.Add(new CampoInstrucaoSQL("qtd_haver_selec", qtdeDocsHaver));
                    campos.Add(new CampoInstrucaoSQL("val_haver_selec", valorDocsHaver));

                    if (quitacao.HaverGerado != null && quitacao.HaverGerado.Valor > 0)
                        campos.Add(new CampoInstrucaoSQL("val_haver_gerado", quitacao.HaverGerado.Valor));

                    if (quitacao.AdiantamentoGerado != null && quitacao.AdiantamentoGerado.Valor > 0)
                        campos.Add(new CampoInstrucaoSQL("val_debito_gerado", quitacao.AdiantamentoGerado.Valor));

                    if (quitacao.Funcionario != null && quitacao.Funcionario.Id > 0)
                        campos.Add(new CampoInstrucaoSQL("funcionario_id", quitacao.Funcionario.Id));

                    // Interest, discount, surcharge and fee are summed again from the documents,
                    // counting only positive values of each.
                    double valorJuros = 0, valorDesconto = 0, valorAcrescimo = 0, valorTarifa = 0;
                    foreach (DocumentoQuitacaoPostoFacil doc in quitacao.DocumentosQuitacao)
                    {
                        if (doc.ValorJuros > 0) valorJuros += Convert.ToDouble(doc.ValorJuros);
                        if (doc.Desconto > 0) valorDesconto += Convert.ToDouble(doc.Desconto);
                        if (doc.Acrescimo > 0) valorAcrescimo += Convert.ToDouble(doc.Acrescimo);
                        if (doc.Tarifa > 0) valorTarifa += Convert.ToDouble(doc.Tarifa);
                    }

                    // Interest generated on an overpayment is added on top of the documents' own
                    // interest.
                    if (quitacao.JurosGerado > 0)
                        valorJuros += Convert.ToDouble(quitacao.JurosGerado);

                    if (valorJuros > 0)
                    {
                        campos.Add(new CampoInstrucaoSQL("val_juros", valorJuros));

                        // The revenue account is written only when its profile was found, which
                        // requires the profile query to have returned rows.
                        if (idReceitaJuros > 0)
                            campos.Add(new CampoInstrucaoSQL("receita_id", idReceitaJuros));
                    }

                    if (quitacao.DescontoGerado > 0)
                        valorDesconto += Convert.ToDouble(quitacao.DescontoGerado);

                    if (valorDesconto > 0)
                    {
                        campos.Add(new CampoInstrucaoSQL("val_desconto", valorDesconto));

                        if (idDespesaDesconto > 0)
                            campos.Add(new CampoInstrucaoSQL("despesa_nivel3_id", idDespesaDesconto));
                    }

                    if (valorAcrescimo > 0)
                    {
                        campos.Add(new CampoInstrucaoSQL("val_acrescimo", valorAcrescimo));

                        if (idReceitaAcrescimo > 0)
                            campos.Add(new CampoInstrucaoSQL("receita_acrescimo_id", idReceitaAcrescimo));
                    }

                    if (valorTarifa > 0)
                        campos.Add(new CampoInstrucaoSQL("val_tarifa", valorTarifa));

                    // Both branches write ValorTotal, so a refund records a negative paid value.
                    if (quitacao.Devolucao)
                    {
                        campos.Add(new CampoInstrucaoSQL("val_pago", quitacao.ValorTotal));
                    }
                    else
                    {
                        double valorDocumentos = quitacao.ValorTotal;

                        campos.Add(new CampoInstrucaoSQL("val_pago", valorDocumentos));
                    }

                    // An INSERT is built with no WHERE condition.
                    instrucaoSQLReciboPagamento = SQLUtil.ObterComandoSQL("RECIBO_PAGAMENTO", campos, TiposComandoSQL.INSERT, null);
                }

                string instrucaoSQLReciboPagamentoCheque = null;

                if (quitacaoChequeDevolvido || quitacaoChequeTerceiro)
                {
                    campos.Clear();
                    campos.Add(new CampoInstrucaoSQL("empresa_id", Sistema.Registro.IdEmpresa));
                    campos.Add(new CampoInstrucaoSQL("recibo_pag_cheque_id", idReciboChequeEmitido));
                    campos.Add(new CampoInstrucaoSQL("dat_movimento", quitacao.Caixa.DataMovimento, true));
                    campos.Add(new CampoInstrucaoSQL("turno_id", quitacao.Caixa.Turno));
                    campos.Add(new CampoInstrucaoSQL("pdv_id", quitacao.Caixa.NumeroPDV));

                    // tipo_deposito 3 marks bounced cheques and 2 third-party cheques. Bounced
                    // cheques take precedence when both are present.
                    if (quitacaoChequeDevolvido)
                        campos.Add(new CampoInstrucaoSQL("tipo_deposito", 3));
                    else
                        campos.Add(new CampoInstrucaoSQL("tipo_deposito", 2));

                    campos.Add(new CampoInstrucaoSQL("usuario", Util.SubstringEx(Sistema.UsuarioAtual.Login, 15)));
                    // The count and values follow the tipo_deposito choice. When both cheque kinds
                    // are present, the third-party cheques' totals are not written to this row.
                    campos.Add(new CampoInstrucaoSQL("qtde", quitacaoChequeDevolvido ? qtdeDocsCheque : qtdeChequesTerceiros));
                    campos.Add(new CampoInstrucaoSQL("val_bruto", quitacaoChequeDevolvido ? valorDocsCheque : valorChequesTerceiros));
                    campos.Add(new CampoInstrucaoSQL("val_deposito", quitacaoChequeDevolvido ? valorDocsCheque : valorChequesTerceiros));

                    if (quitacao.Funcionario != null && quitacao.Funcionario.Id > 0)
                        campos.Add(new CampoInstrucaoSQL("funcionario_id", quitacao.Funcionario.Id));

                    instrucaoSQLReciboPagamentoCheque = SQLUtil.ObterComandoSQL("RECIBO_PAG_CHEQUE", campos, TiposComandoSQL.INSERT, null);
                }

                string instrucaoSQLReciboHaverAdiantamento = null;
                string instrucaoSQLExtrato = null;

                // The haver/debit insert is tied to RECIBO_PAGAMENTO, so nothing is inserted when
                // only cheques are settled and idReciboPagamento stays 0.
                if (quitacao.HaverGerado != null || quitacao.AdiantamentoGerado != null)
                {
                    if (idReciboPagamento > 0)
                    {
                        campos.Clear();
                        campos.Add(new CampoInstrucaoSQL("empresa_id", Sistema.Registro.IdEmpresa));
                        campos.Add(new CampoInstrucaoSQL("empresa_pessoa_id", Sistema.Registro.ObterIdEmpresaClientes()));
                        campos.Add(new CampoInstrucaoSQL("pessoa_id", quitacao.Cliente.Id));
                        campos.Add(new CampoInstrucaoSQL("empresa_recibo_pagamento_id", Sistema.Registro.IdEmpresa));
                        // Links the haver or debit to the receipt that generated it, using the
                        // same company as the receipt.
                        campos.Add(new CampoInstrucaoSQL("lancado_recibo_pag_id", idReciboPagamento));

                        // AdiantamentoGerado takes precedence: if both a debit and a haver were
                        // set, only the debit is inserted here.
                        if (quitacao.AdiantamentoGerado != null)
                        {
                            // dataPrimeiraNota holds the latest DataMovimento among the
                            // non-cheque, non-haver documents, despite its name. The debit is
                            // dated at that movement, and falls back to the cash-register date
                            // when there were no such documents.
                            if (dataPrimeiraNota > DateTime.MinValue)
                                campos.Add(new CampoInstrucaoSQL("dat_movimento", dataPrimeiraNota, true));
                            else
                                campos.Add(new CampoInstrucaoSQL("dat_movimento", quitacao.Caixa.DataMovimento, true));

                            //Eu passo o Turno = NULL e o PDF = NULL pq se o adiatamento for debito de documento vencido, não deve aparecer em caixa nenhum.
                            //Pois se aparecer ficaria errado, o adiantamento(d_adiantam) saía mas não entrava o haver no caixa correspondente
                            campos.Add(new CampoInstrucaoSQL("turno_id", null));
                            campos.Add(new CampoInstrucaoSQL("pdv_id", null));

                            // The label is followed by the cash-register date in day/month/year
                            // form.
                            campos.Add(new CampoInstrucaoSQL("motorista", String.Format("DÉB.PAGTO {0:dd/MM/yyyy}", quitacao.Caixa.DataMovimento)));
                            campos.Add(new CampoInstrucaoSQL("tipo_modalidade", "A"));
                            campos.Add(new CampoInstrucaoSQL("prm_modalidade_prazo_id", (int)TiposClasseHaverAdiantamento.Debito));
                            campos.Add(new CampoInstrucaoSQL("val_total", quitacao.AdiantamentoGerado.Valor));
                            campos.Add(new CampoInstrucaoSQL("num_documento", "DEBITO", true));

                            // Set only when a new extrato is being created, which also requires a
                            // debit.
                            if(proximoIdExtrato > 0)
                            {
                                campos.Add(new CampoInstrucaoSQL("EMPRESA_EXTRATO_ID", Sistema.Registro.IdEmpresa));
                                campos.Add(new CampoInstrucaoSQL("EXTRATO_ID", proximoIdExtrato));
                            }
                        }
                        else
                        {
                            // A generated haver is also written without turn or PDV, and it is
                            // opened and closed on the cash-register date.
                            campos.Add(new CampoInstrucaoSQL("turno_id", null));
                            campos.Add(new CampoInstrucaoSQL("pdv_id", null));
                            campos.Add(new CampoInstrucaoSQL("dat_movimento", quitacao.Caixa.DataMovimento, true));
                            campos.Add(new CampoInstrucaoSQL("dat_fechamento", quitacao.Caixa.DataMovimento));
                            campos.Add(new CampoInstrucaoSQL("motorista", String.Format("HAV.GER.  {0:dd/MM/yyyy}", quitacao.Caixa.DataMovimento)));
                            campos.Add(new CampoInstrucaoSQL("tipo_modalidade", "H"));
                            campos.Add(new CampoInstrucaoSQL("prm_modalidade_prazo_id", (int)TiposClasseHaverAdiantamento.Haver));
                            campos.Add(new CampoInstrucaoSQL("val_total", quitacao.HaverGerado.Valor));
                            campos.Add(new CampoInstrucaoSQL("num_documento", "C.VALE", true));
                        }

                        // Only one HAVER_ADIANTAMENTO row is built per settlement.
                        instrucaoSQLReciboHaverAdiantamento = SQLUtil.ObterComandoSQL("HAVER_ADIANTAMENTO", campos, TiposComandoSQL.INSERT, null);

                        // The new extrato has the debit's value, issue date equal to the
                        // cash-register date, and DOC "VAL".
                        if (proximoIdExtrato > 0)
                        {
                            campos.Clear();
                            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Sistema.Registro.IdEmpresa));
                            campos.Add(new CampoInstrucaoSQL("EXTRATO_ID", proximoIdExtrato));
                            campos.Add(new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", Sistema.Registro.ObterIdEmpresaClientes()));
                            campos.Add(new CampoInstrucaoSQL("PESSOA_ID", quitacao.Cliente.Id));
                            campos.Add(new CampoInstrucaoSQL("DAT_EMISSAO", quitacao.Caixa.DataMovimento, true));
                            // When no settled extrato had a due date, the new extrato falls due on
                            // the cash-register movement date.
                            if (dataVencimentoExtrato == DateTime.MinValue)
                                dataVencimentoExtrato = quitacao.Caixa.DataMovimento;
                            campos.Add(new CampoInstrucaoSQL("DAT_VENCIMENTO", dataVencimentoExtrato, true));
                            campos.Add(new CampoInstrucaoSQL("SN_GERADO", "N"));
                            campos.Add(new CampoInstrucaoSQL("DOC", "VAL"));
                            campos.Add(new CampoInstrucaoSQL("VAL_DESCONTO", 0));
                            campos.Add(new CampoInstrucaoSQL("VAL_ACRESCIMO", 0));
                            campos.Add(new CampoInstrucaoSQL("VAL_TOTAL", quitacao.AdiantamentoGerado.Valor));

                            instrucaoSQLExtrato = SQLUtil.ObterComandoSQL("EXTRATO", campos, TiposComandoSQL.INSERT, null);
                        }
                    }
                }

                // The final command list starts with the INSERTs, in dependency order.
                List<string> instrucoesCompletas = new List<string>();

                if (instrucaoSQLExtrato != null)
                    instrucoesCompletas.Add(instrucaoSQLExtrato);

                if (instrucaoSQLReciboHaverAdiantamento != null)
                    instrucoesCompletas.Add(instrucaoSQLReciboHaverAdiantamento);

                if (instrucaoSQLReciboPagamento != null)
                    instrucoesCompletas.Add(instrucaoSQLReciboPagamento);

                if (instrucaoSQLReciboPagamentoCheque != null)
                    instrucoesCompletas.Add(instrucaoSQLReciboPagamentoCheque);

                // The per-type UPDATEs and own-cheque UPDATEs come last, after the receipts they
                // reference.
                instrucoesCompletas.AddRange(instrucoesSQLReciboPagamento);

                // All statements run in one transaction, so a failure leaves no recibo, haver or
                // document half updated. The order matters: EXTRATO goes first because the
                // HAVER_ADIANTAMENTO insert references EXTRATO_ID, and both recibo inserts come
                // before the UPDATEs that point documents at those recibo ids.
                PDV.ComunicacaoRetaguarda.ExecutarComandosTransacionados(instrucoesCompletas);

                // True only when execution did not throw; no result count is checked.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception ends here, from id parsing or SQL building as well as from
                // execution. Failures before the execution call leave the back office untouched.
                string detalhesExcecao = Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Erro, "ERRO na Quitação (1): " + detalhesExcecao);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível efetivar a quitação no servidor.\r\n\r\nVerifique a conexão e tente novamente.", TiposMensagem.Erro);

                return false;
            }
        }

        /// <summary>
        /// Sorting by the raw Documento code puts equal codes next to each other. OrderBy is
        /// stable, so documents of one type keep their original order.
        /// </summary>
        private static List<DocumentoQuitacaoPostoFacil> ordenarDocumentosPorTipo(List<DocumentoQuitacaoPostoFacil> listaDocumentos)
        {
            return listaDocumentos.OrderBy(d => d.Documento).ToList();
        }

        /// <summary>
        /// All flags are computed with exact code comparisons. The due date is the earliest one
        /// among EXT documents, and MinValue when there are none.
        /// </summary>
        private static void analisarListaDocumentosQuitados(List<DocumentoQuitacaoPostoFacil> documentosQuitados, out bool contemChequeDevolvido, out bool contemChequeTerceiro, out bool contemDocumentoDiferenteChequeDevolvido, out bool contemChequeProprio,
            out bool contemExtrato, out DateTime dataVencimentoExtratoMaisAntigo)
        {
            contemChequeProprio = documentosQuitados.Any(d => d.Documento == "CHQ_EMIT");
            contemChequeDevolvido = documentosQuitados.Any(d => d.Documento == "CHQ");
            contemChequeTerceiro = documentosQuitados.Any(d => d.Documento == "CHQ_PAV");
            contemDocumentoDiferenteChequeDevolvido = documentosQuitados.Any(d => d.Documento != "CHQ" && d.Documento != "CHQ_PAV" && d.Documento != "CHQ_EMIT");

            dataVencimentoExtratoMaisAntigo = DateTime.MinValue;
            contemExtrato = false;

            DocumentoQuitacaoPostoFacil extratoMaisAntigo = documentosQuitados.Where(d => d.Documento == "EXT")
                                          .OrderBy(d => d.DataVencimento)
                                          .FirstOrDefault();
            if (extratoMaisAntigo != null)
            {
                contemExtrato = true;
                dataVencimentoExtratoMaisAntigo = extratoMaisAntigo.DataVencimento;
            }
        }

        /// <summary>
        /// Builds the data for the statement of settled notes. Totals come from the quitação, and
        /// the note and product rows come from a back-office procedure filtered to this receipt id.
        /// </summary>
        public static ExtratoNotasPrazoQuitadas ObterDadosRequisicoes(Data.Quitacao quitacao)
        {
            ExtratoNotasPrazoQuitadas extratoNotasPrazo = new ExtratoNotasPrazoQuitadas();
            // Discount and interest generated during the settlement are the starting values;
            // document values are then added on top.
            decimal totalDescontos = Convert.ToDecimal(quitacao.DescontoGerado);
            decimal totalAcrescimos = 0;
            decimal totalJuros = Convert.ToDecimal(quitacao.JurosGerado);
            decimal valorTotalHaverQuitado = 0;
            foreach (DocumentoQuitacaoPostoFacil doc in quitacao.DocumentosQuitacao)
            {
                // Haveres are kept as positive document values, so they are added as they are to
                // show as a positive deduction.
                if (doc.Documento == "HAV")
                    valorTotalHaverQuitado += doc.ValorTotal;
                else
                {
                    if (doc.Desconto > 0)
                        totalDescontos += doc.Desconto;

                    if (doc.Acrescimo > 0)
                        totalAcrescimos += doc.Acrescimo;

                    if (doc.ValorJuros > 0)
                        totalJuros += doc.ValorJuros;
                }
            }

            // Twelve positional arguments are built, with both dates taken from the cash-register
            // movement date in yyyy-MM-dd form.
            List<string> parametrosProcedureQuitacaoNotasPrazo = new List<string>();
            parametrosProcedureQuitacaoNotasPrazo.Add(Sistema.IdEmpresa.ToString());
            parametrosProcedureQuitacaoNotasPrazo.Add(("'" + Sistema.UltimoCaixa.DataMovimento.ToString("yyyy-MM-dd") + "'"));
            parametrosProcedureQuitacaoNotasPrazo.Add(("'" + Sistema.UltimoCaixa.DataMovimento.ToString("yyyy-MM-dd") + "'"));
            parametrosProcedureQuitacaoNotasPrazo.Add(Sistema.Registro.ObterIdEmpresaClientes().ToString());
            parametrosProcedureQuitacaoNotasPrazo.Add(quitacao.Cliente.Id.ToString());
            parametrosProcedureQuitacaoNotasPrazo.Add("null");
            parametrosProcedureQuitacaoNotasPrazo.Add("null");
            parametrosProcedureQuitacaoNotasPrazo.Add("null");
            parametrosProcedureQuitacaoNotasPrazo.Add("'N'");
            parametrosProcedureQuitacaoNotasPrazo.Add("null");
            parametrosProcedureQuitacaoNotasPrazo.Add("null");
            parametrosProcedureQuitacaoNotasPrazo.Add("null");
            // Only rows for this receipt are kept, and rows with NOTA_TIPO 2 are excluded.
            string sql = string.Format("SELECT * FROM sp_extrato_nota_prazo_quitada({0}) WHERE RECIBO_PAGAMENTO_ID IN ({1}) AND NOTA_TIPO <> 2;",
                string.Join(",", parametrosProcedureQuitacaoNotasPrazo), quitacao.IdRecibo.ToString());
            DataSet result = null;
            bool erroListaParams = false;
            try
            {
                result = PDV.ComunicacaoRetaguarda.ObterDados(sql);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, "ERRO na chamada da procedure do PFWin.\r\nChamada: " + sql + "\r\nErro: " + Util.GetExceptionDetails(ex));
                erroListaParams = true;
            }

            //No caso de falha, consulta a quantidade de parâmetros da procedure e envia o comando novamente com essa quantidade
            if (erroListaParams)
            {
                // The retry adapts the argument list to the parameter count that the procedure
                // actually declares.
                Util.GerarLog(TiposLog.Erro, "Vai verificar se o erro ocorreu devido à alteração na quantidade de parâmetros da procedure");
                int nrParams = 0;
                try
                {
                    // Reads the declared input count of the procedure from the database's system
                    // catalog.
                    result = PDV.ComunicacaoRetaguarda.ObterDados("select RDB$PROCEDURE_INPUTS from RDB$PROCEDURES where UPPER(rdb$Procedure_name) = 'SP_EXTRATO_NOTA_PRAZO_QUITADA'");
                    if (result != null && !Util.IsEmpty(result) && !Util.IsNullOrEmpty(result.Tables) && !Util.IsNullOrEmpty(result.Tables[0].Rows) && !Util.IsNullOrEmpty(result.Tables[0].Rows[0].ItemArray))
                    {
                        Int16? numeroParam = result.Tables[0].Rows[0].Field<Int16?>(0);
                        nrParams = numeroParam.GetValueOrDefault();
                        Util.GerarLog(TiposLog.Erro, "Qtd Parametros: " + nrParams.ToString());
                    }
                    // A missing or zero count is turned into an exception, which is logged and
                    // rethrown to the caller.
                    if (nrParams <= 0)
                    {
                        throw new Exception("Falha na consulta da quantidade de parâmetros");
                    }
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erro, "ERRO na verificação do número de parâmetros da procedure do PFWin: " + Util.GetExceptionDetails(ex));
                    throw ex;
                }
                // Example: with 10 declared inputs the first 10 arguments are kept; with 14, two
                // "null" arguments are appended.
                if (parametrosProcedureQuitacaoNotasPrazo.Count > nrParams)
                {
                    parametrosProcedureQuitacaoNotasPrazo = parametrosProcedureQuitacaoNotasPrazo.GetRange(0, nrParams);
                }
                else if (parametrosProcedureQuitacaoNotasPrazo.Count < nrParams)
                {
                    int qtdParamsNulo = nrParams - parametrosProcedureQuitacaoNotasPrazo.Count;
                    for (int i = 1; i <= qtdParamsNulo; i++) parametrosProcedureQuitacaoNotasPrazo.Add("null");
                }
                Util.GerarLog(TiposLog.Erro, "Nova tentativa de chamada da procedure, agora com " + nrParams.ToString() + " parâmetros");
                sql = string.Format("SELECT * FROM sp_extrato_nota_prazo_quitada({0}) WHERE RECIBO_PAGAMENTO_ID IN ({1}) AND NOTA_TIPO <> 2;",
                                        string.Join(",", parametrosProcedureQuitacaoNotasPrazo), quitacao.IdRecibo.ToString());
                try
                {
                    // A second failure is logged and rethrown, so the caller receives the
                    // exception.
                    result = PDV.ComunicacaoRetaguarda.ObterDados(sql);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erro, "ERRO na chamada da procedure do PFWin.\r\nChamada: " + sql + "\r\nErro: " + Util.GetExceptionDetails(ex));
                    throw ex;
                }
            }

            // Keyed by level-1 description, so equal descriptions on different notes are summed
            // into one line.
            Dictionary<string, ProdutoNotaPrazoQuitada> dictProdutos = new Dictionary<string, ProdutoNotaPrazoQuitada>();
            int id = 0;

            // Every table in the DataSet is read, in order.
            foreach (object obj in result.Tables)
            {
                foreach (DataRow dr in ((DataTable)obj).Rows)
                {
                    // Rows arrive grouped by note. A new note entry starts whenever NOTA_ID or
                    // NOTA_TIPO changes from the previous row, and each product is tied to the
                    // current note's sequential Id.
                    if (extratoNotasPrazo.NotasPrazoQuitacao.Count != 0)
                    {
                        // Both values are compared after parsing their text. A row whose NOTA_ID
                        // or NOTA_TIPO is not numeric throws.
                        if (extratoNotasPrazo.NotasPrazoQuitacao[extratoNotasPrazo.NotasPrazoQuitacao.Count - 1].Nota_ID != Int32.Parse(dr["NOTA_ID"].ToString()))
                        {
                            extratoNotasPrazo.NotasPrazoQuitacao.Add(obterNotaPrazo(dr, extratoNotasPrazo.NotasPrazoQuitacao.Count + 1));
                        }
                        else if (extratoNotasPrazo.NotasPrazoQuitacao[extratoNotasPrazo.NotasPrazoQuitacao.Count - 1].TipoNota != Int32.Parse(dr["NOTA_TIPO"].ToString()))
                        {
                            extratoNotasPrazo.NotasPrazoQuitacao.Add(obterNotaPrazo(dr, extratoNotasPrazo.NotasPrazoQuitacao.Count + 1));
                        }
                    }
                    else if (extratoNotasPrazo.NotasPrazoQuitacao.Count == 0)
                    {
                        extratoNotasPrazo.NotasPrazoQuitacao.Add(obterNotaPrazo(dr, 1));
                    }

                    // The product is tied to the most recently added note. Its position in the
                    // list equals its 1-based Id.
                    ProdutoNotaPrazoQuitada produtoEstatico = obterProdutoNotaPrazo(dr, extratoNotasPrazo.NotasPrazoQuitacao.Count);
                    extratoNotasPrazo.ProdutosRequisicoesQuitacao.Add(produtoEstatico);

                    string descricaoSumarizada = dr["NIVEL1_DESCRICAO"].ToString();
                    if(Util.IsNullOrTrimEmpty(descricaoSumarizada))
                    {
                        descricaoSumarizada = "DESCONHECIDO";
                    }

                    // Products are also summed by their level-1 description. An empty description
                    // is grouped under DESCONHECIDO.
                    if (!dictProdutos.ContainsKey(descricaoSumarizada))
                    {
                        ProdutoNotaPrazoQuitada novoProduttoNotaPrazo = new ProdutoNotaPrazoQuitada();

                        // Summary groups are numbered in order of first appearance, starting at 1.
                        id++;

                        novoProduttoNotaPrazo.IdNota = id;
                        novoProduttoNotaPrazo.Descricao = descricaoSumarizada;
                        dictProdutos.Add(descricaoSumarizada, novoProduttoNotaPrazo);
                    }

                    dictProdutos[descricaoSumarizada].Qtde += produtoEstatico.Qtde;
                    dictProdutos[descricaoSumarizada].Valor += produtoEstatico.Valor;
                }
            }

            // Each note's total becomes the sum of the products tied to its Id.
            extratoNotasPrazo.NotasPrazoQuitacao.ForEach(n => n.ValorTotal += extratoNotasPrazo.ProdutosRequisicoesQuitacao.Where(p => p.IdNota == n.Id).Sum(p => p.Valor));
            extratoNotasPrazo.ProdutosSumarizadosQuitacao = dictProdutos.Values.ToList();

            // Product and quantity totals cover every row returned, and the extrato total equals
            // the product total.
            extratoNotasPrazo.TotalProdutosServicos += extratoNotasPrazo.ProdutosRequisicoesQuitacao.Sum(p => p.Valor);
            extratoNotasPrazo.QtdeProdutosServicos += extratoNotasPrazo.ProdutosRequisicoesQuitacao.Sum(p => p.Qtde);
            extratoNotasPrazo.TotalExtrato = extratoNotasPrazo.TotalProdutosServicos;
            extratoNotasPrazo.NumeroRecibo = quitacao.IdRecibo;
            extratoNotasPrazo.CodigoCliente = quitacao.Cliente.Codigo;
            extratoNotasPrazo.NomeCliente = quitacao.Cliente.Nome;
            extratoNotasPrazo.DataPagamento = quitacao.DataHoraCPU;

            // Formatted as the turn number, a dash, and its description.
            extratoNotasPrazo.Turno = string.Format("{0} - {1}", quitacao.Caixa.Turno, Caixa.ObterDescricaoTurno(quitacao.Caixa.Turno));

            extratoNotasPrazo.FormaQuitacao = "Apenas caixa";

            if (quitacao.Cliente.Prazo != null && quitacao.Cliente.Prazo.Id > 0)
                extratoNotasPrazo.TipoPrazo = quitacao.Cliente.Prazo.Descricao;
            else
                extratoNotasPrazo.TipoPrazo = string.Empty;

            // Construção da Lista com os itens para o Grid do Valor Total
            extratoNotasPrazo.ItensValorTotal = new List<ItemValorTotal>();
            // TOTAL DESTE EXTRATO is always the first line. The other lines are added below only
            // when their value is non-zero or their haver/debit exists.
            extratoNotasPrazo.ItensValorTotal.Add(new ItemValorTotal()
            {
                Id = 1,
                DescricaoLabel = "TOTAL DESTE EXTRATO",
                Total = extratoNotasPrazo.TotalExtrato.ToString("0.00"),
                Sinal = "(+)"
            });

            // Settled haveres appear only when their sum is positive, and they are shown as a
            // deduction.
            if (valorTotalHaverQuitado > 0)
            {
                extratoNotasPrazo.ItensValorTotal.Add(new ItemValorTotal()
                {
                    Id = 5,
                    DescricaoLabel = "HAVER CLIENTE QUITADO",
                    Total = valorTotalHaverQuitado.ToString("0.00"),
                    Sinal = "(-)"
                });
            }

            if (totalJuros != 0)
            {
                extratoNotasPrazo.ItensValorTotal.Add(new ItemValorTotal()
                {
                    Id = 4,
                    DescricaoLabel = "JUROS",
                    Total = totalJuros.ToString("0.00"),
                    Sinal = "(+)"
                });
            }

            if (totalDescontos != 0)
            {
                extratoNotasPrazo.ItensValorTotal.Add(new ItemValorTotal()
                {
                    Id = 2,
                    DescricaoLabel = "DESCONTO CONCEDIDO",
                    Total = totalDescontos.ToString("0.00"),
                    Sinal = "(-)"
                });
            }

            if (totalAcrescimos != 0)
            {
                extratoNotasPrazo.ItensValorTotal.Add(new ItemValorTotal()
                {
                    Id = 3,
                    DescricaoLabel = "ACRÉSCIMO COBRADO",
                    Total = totalAcrescimos.ToString("0.00"),
                    Sinal = "(+)"
                });
            }

            // Shown whenever a haver object exists, even when its value is 0.
            if (quitacao.HaverGerado != null)
            {
                extratoNotasPrazo.ItensValorTotal.Add(new ItemValorTotal()
                {
                    Id = 6,
                    DescricaoLabel = "HAVER GERADO",
                    Total = quitacao.HaverGerado.Valor.ToString("0.00"),
                    Sinal = "(+)"
                });
            }

            if (quitacao.AdiantamentoGerado != null)
            {
                extratoNotasPrazo.ItensValorTotal.Add(new ItemValorTotal()
                {
                    Id = 7,
                    DescricaoLabel = "DÉBITO GERADO",
                    Total = quitacao.AdiantamentoGerado.Valor.ToString("0.00"),
                    Sinal = "(-)"
                });
            }

            // TOTAL QUITADO is taken from ValorTotal with the sign it was stored with.
            extratoNotasPrazo.Total = Convert.ToDecimal(quitacao.ValorTotal);
            extratoNotasPrazo.TextTotal = "TOTAL QUITADO";
            extratoNotasPrazo.Emitente = Sistema.Registro.RazaoSocial;
            extratoNotasPrazo.Endereco = Sistema.Registro.Endereco;
            extratoNotasPrazo.Bairro = Sistema.Registro.Bairro;

            Data.Empresa empresa = Sistema.ObterEmpresaAtual();

            extratoNotasPrazo.CNPJ = empresa.CNPJ;
            extratoNotasPrazo.InscricaoEstadual = empresa.InscricaoEstadual;
            extratoNotasPrazo.Telefone = empresa.TelefoneContato;
            // The postal code is formatted and filled only when it is positive; otherwise CEP is
            // left unset.
            if (empresa.CEP > 0)
                extratoNotasPrazo.CEP = Util.FormatarCEP(empresa.CEP.ToString());
            extratoNotasPrazo.Cidade = Sistema.Registro.Cidade + " - " + empresa.UF;

            return extratoNotasPrazo;
        }

        /// <summary>
        /// Builds a note header from a procedure row. TurnoId stays unset when TURNO_ID does not
        /// parse, for example when the column is empty.
        /// </summary>
        private static NotaPrazoQuitada obterNotaPrazo(DataRow dataRowNotaPrazo, int Id)
        {
            NotaPrazoQuitada notaPrazo = new NotaPrazoQuitada();
            notaPrazo.Id = Id;
            notaPrazo.Nota_ID = Int32.Parse(dataRowNotaPrazo["NOTA_ID"].ToString());
            notaPrazo.DataMovimento = (DateTime)dataRowNotaPrazo["DAT_MOVIMENTO"];
            notaPrazo.TipoNota = Int32.Parse(dataRowNotaPrazo["NOTA_TIPO"].ToString());
            int id = 0;
            if (Int32.TryParse(dataRowNotaPrazo["TURNO_ID"].ToString(), out id))
            {
                notaPrazo.TurnoId = id;
            }
            notaPrazo.Usuario = dataRowNotaPrazo["MOTORISTA"].ToString();
            notaPrazo.Placa = dataRowNotaPrazo["PLACA_ID"].ToString();
            notaPrazo.Km = dataRowNotaPrazo["KM"].ToString();
            notaPrazo.Marca = dataRowNotaPrazo["MARCA"].ToString();

            return notaPrazo;
        }

        /// <summary>
        /// Builds one product line. VAL_ITEM is cast directly to decimal, while QTDE goes through
        /// Convert.ToDecimal.
        /// </summary>
        private static ProdutoNotaPrazoQuitada obterProdutoNotaPrazo(DataRow dataRowProdutoNota, int IdNota)
        {
            ProdutoNotaPrazoQuitada produtoNotaPrazo = new ProdutoNotaPrazoQuitada();
            produtoNotaPrazo.IdNota = IdNota;
            produtoNotaPrazo.Descricao = dataRowProdutoNota["DESCRICAO"].ToString();
            produtoNotaPrazo.Qtde = Convert.ToDecimal(dataRowProdutoNota["QTDE"]);
            produtoNotaPrazo.Valor = (decimal)dataRowProdutoNota["VAL_ITEM"];

            return produtoNotaPrazo;
        }

        /// <summary>
        /// Recupera os cheques devolvidos pendentes da base de retaguarda
        /// </summary>
        private static DataSet recuperarChequesDevolvidosCliente(string cpfCliente, out bool erro)
        {
            erro = false;
            DataSet ds = null;

            try
            {
                // Only digits are kept from the CPF/CNPJ before they are inlined into the query as
                // a number.
                string cpfSomenteDigitos = new string(cpfCliente.Where(char.IsDigit).ToArray());

                string sql = string.Format(
                    "\r\n                    SELECT chq.empresa_id,chq.cheque_semfundo_id,chq.conta_corrente_id,chq.banco_id,\r\n                    chq.dat_emissao,chq.dat_debito,chq.num_cpf_cnpj,chq.nom_titular,\r\n                    chq.num_agencia,chq.num_conta_corrente,chq.num_cheque,chq.val_cheque,\r\n                    chq.observacoes ,p.nome as RESPONSAVEL\r\n                    FROM cheque_semfundo chq\r\n                    LEFT JOIN pessoa p ON (chq.empresa_pessoa_id=p.empresa_pessoa_id AND chq.pessoa_id=p.pessoa_id)\r\n                    WHERE (chq.num_cpf_cnpj={0} OR p.num_cpf_cnpj= {0}) AND chq.recibo_pag_cheque_id IS NULL{1}",
                    cpfSomenteDigitos, Sistema.Registro.IdEmpresaContasCorrentes > 0 ? string.Empty : " AND chq.empresa_id=" + Sistema.Registro.IdEmpresa.ToString());

                // Failures are caught below, which sets erro, logs the error and tells the
                // operator.
                ds = PDV.ComunicacaoRetaguarda.ObterDados(sql);
            }
            catch (Exception ex)
            {
                string detalhesExcecao = Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Erro, "ERRO na Quitação (2): " + detalhesExcecao);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível consultar os documentos em aberto do cliente no servidor.\r\n\r\nVerifique a conexão e tente novamente.", TiposMensagem.Erro);
                erro = true;

                return null;
            }

            return ds;
        }

        /// <summary>
        /// Recupera os cheques devolvidos em aberto do cliente
        /// </summary>
        private static List<DocumentoQuitacaoPostoFacil> recuperarChequesDevolvidosEmAbertoCliente(string cpfCliente, out bool erro)
        {
            DataSet ds = recuperarChequesDevolvidosCliente(cpfCliente, out erro);

            if (ds == null)
                return null;

            List<DocumentoQuitacaoPostoFacil> notas = new List<DocumentoQuitacaoPostoFacil>();

            foreach (DataRow r in ds.Tables[0].Rows)
            {
                DocumentoQuitacaoPostoFacil nota = new DocumentoQuitacaoPostoFacil();

                nota.IdEmpresa = Util.ToInt32(r["EMPRESA_ID"].ToString());
                nota.IdDocumento = Util.ToInt32(r["CHEQUE_SEMFUNDO_ID"].ToString());
                // DataMovimento holds the debit date, which is what the cheque grid shows as
                // "Débito".
                nota.DataMovimento = (DateTime)r["DAT_DEBITO"];
                nota.DataEmissao = (DateTime)r["DAT_EMISSAO"];
                nota.ValorTotal = (decimal)r["VAL_CHEQUE"];
                nota.CPFCNPJ = cpfCliente;
                nota.Banco = r["BANCO_ID"].ToString();
                nota.Agencia = r["NUM_AGENCIA"].ToString();
                nota.ContaCorrente = r["NUM_CONTA_CORRENTE"].ToString();
                nota.NumeroDocumento = r["NUM_CHEQUE"].ToString();
                nota.Usuario = r["NOM_TITULAR"].ToString();
                nota.Observacoes = r["OBSERVACOES"].ToString();
                nota.Responsavel = r["RESPONSAVEL"].ToString();

                nota.ValorJuros = 0;
                nota.Desconto_Acrescimo = 0;
                nota.Placa = string.Empty;
                // The "CHQ" code routes these documents to CHEQUE_SEMFUNDO and to the cheque
                // receipt during posting.
                nota.Documento = "CHQ";

                notas.Add(nota);
            }

            notas = notas.OrderBy(r => r.DataMovimento).ToList();

            return notas;
        }

        /// <summary>
        /// Recupera as notas e haveres pendentes da base de retaguarda
        /// </summary>
        private static DataSet recuperarDocumentosQuitacaoCliente(int idCliente, out bool erro)
        {
            DataSet ds = null;
            erro = false;

            try
            {
                string sql = String.Format("SELECT * FROM sp_quitacao_notas_prazo({0},{1},{2},'{3:yyyy-MM-dd}','S'," +
                    "NULL," + //NOTA INICIAL
                    "NULL" +  //NOTA FINAL
                    ")",
                    Sistema.Registro.IdEmpresaQuitacaoNotas > 0 ? "NULL" : Sistema.Registro.IdEmpresa.ToString(), //Empresa
                    Sistema.Registro.ObterIdEmpresaClientes(), //Empresa Pessoa
                    idCliente, //Pessoa
                    DateTime.Today //Data de movimento
                    );

                ds = PDV.ComunicacaoRetaguarda.ObterDados(sql);
            }
            catch (Exception ex)
            {
                string detalhesExcecao = Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Erro, "ERRO na Quitação (3): " + detalhesExcecao);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível consultar os documentos em aberto do cliente no servidor.\r\n\r\nVerifique a conexão e tente novamente.", TiposMensagem.Erro);
                erro = true;

                return null;
            }

            return ds;
        }

        /// <summary>
        /// Recupera as notas e haveres pendentes da base de retaguarda
        /// </summary>
        public static List<DocumentoQuitacaoPostoFacil> RecuperarNotasAbertoCliente(int idCliente, out bool erro)
        {
            DataSet ds = recuperarDocumentosQuitacaoCliente(idCliente, out erro);

            if (ds == null)
                return null;

            List<DocumentoQuitacaoPostoFacil> notas = new List<DocumentoQuitacaoPostoFacil>();

            foreach (DataRow r in ds.Tables[0].Rows)
            {
                DocumentoQuitacaoPostoFacil nota = new DocumentoQuitacaoPostoFacil();

                nota.IdEmpresa = Util.ToInt32(r["EMPRESA_ID"].ToString());
                // CHAVE_PRIMARIA becomes the id used in the UPDATE conditions. CHAVE_SECUNDARIA is
                // needed only for crediário installments.
                nota.IdDocumento = Util.ToInt32(r["CHAVE_PRIMARIA"].ToString());
                nota.DataMovimento = (DateTime)r["DAT_MOVIMENTO"];

                object idDocSec = r["CHAVE_SECUNDARIA"];

                if (idDocSec != null)
                {
                    nota.IdDocumentoSecundario = Util.ToInt32(idDocSec.ToString());
                }

                object vencimento = r["DAT_VENCIMENTO"];

                // The due date is copied only when the column holds a DateTime; otherwise
                // DataVencimento keeps its default.
                if (vencimento != null && !(vencimento is DBNull) && vencimento is DateTime?)
                {
                    nota.DataVencimento = ((DateTime?)vencimento).GetValueOrDefault();
                }

                object fechamento = r["DAT_FECHAMENTO"];

                if (fechamento != null && !(fechamento is DBNull) && fechamento is DateTime?)
                {
                    nota.DataFechamento = ((DateTime?)fechamento).GetValueOrDefault();
                }


                nota.Documento = r["DOC"].ToString();
                nota.NumeroDocumento = r["NUM_DOCUMENTO"].ToString();
                // VAL_TOTAL is cast directly, unlike the optional amounts below, which are
                // type-checked first.
                nota.ValorTotal = (decimal)r["VAL_TOTAL"];

                if (r["VAL_JUROS"] != null && r["VAL_JUROS"] is decimal)
                    nota.ValorJuros = (decimal)r["VAL_JUROS"];

                // Desconto_Acrescimo starts from the surcharge, before the discount is subtracted
                // in the next block.
                if (r["VAL_ACRESCIMO"] != null && r["VAL_ACRESCIMO"] is decimal)
                {
                    nota.Desconto_Acrescimo = (decimal)r["VAL_ACRESCIMO"];
                    nota.Acrescimo = (decimal)r["VAL_ACRESCIMO"];
                }

                if (r["VAL_DESCONTO"] != null && r["VAL_DESCONTO"] is decimal)
                {
                    // Desconto_Acrescimo becomes acréscimo minus desconto. Example: 5 acréscimo
                    // and 2 desconto give 3.
                    nota.Desconto_Acrescimo -= (decimal)r["VAL_DESCONTO"];
                    nota.Desconto = (decimal)r["VAL_DESCONTO"];
                }

                if (r["VAL_TARIFA"] != null && r["VAL_TARIFA"] is decimal)
                    nota.Tarifa = (decimal)r["VAL_TARIFA"];

                nota.Usuario = r["MOTORISTA_CONVENIADO"].ToString();
                nota.Placa = r["PLACA"].ToString();

                // DataRow indexers return DBNull, not null, for empty columns, so these null
                // checks always pass. Type checks such as "is decimal" are what filter out missing
                // values.
                if (r["SN_BOL_VINC_NFS_NAO_AUTORIZADAS"] != null)
                {
                    nota.BoletoVinculadoNFNaoAutorizada = r["SN_BOL_VINC_NFS_NAO_AUTORIZADAS"].ToString() == "S";
                }

                // The NF status is read only when MODELO_NF has text. Otherwise StatusNFPFWin
                // keeps its default.
                if (r["MODELO_NF"] != null && !Util.IsNullOrTrimEmpty(r["MODELO_NF"].ToString()))
                {
                    nota.StatusNFPFWin = (StatusNfPfWin)Util.ToInt32(r["STATUS_NF"].ToString());
                }


                notas.Add(nota);
            }

            // Oldest movement date first; the option filters in SolicitarQuitacao keep this order.
            notas = notas.OrderBy(r => r.DataMovimento).ToList();

            return notas;
        }

        /// <summary>
        /// Returns the locally stored settlements of one ECF whose movement date falls in the
        /// period, ordered by the ECF's user number. The extension assumes dataFinal has no time
        /// part.
        /// </summary>
        internal static List<Data.Quitacao> RecuperarQuitacoesPorPeriodoECF(DateTime dataInicial, DateTime dataFinal, int idECF)
        {
            // The end date is extended to 23:59:59 so that the whole final day is included.
            dataFinal = dataFinal.AddHours(23);
            dataFinal = dataFinal.AddMinutes(59);
            dataFinal = dataFinal.AddSeconds(59);

            return DAO.Query<Data.Quitacao>(Sistema.Sessao)
                    .Where(quitacao => quitacao.ECF.Id == idECF && quitacao.DataMovimentoECF >= dataInicial && quitacao.DataMovimentoECF <= dataFinal)
                    .OrderBy(quitacao => quitacao.ECF.NumeroUsuario)
                    .ToList();
        }

        /// <summary>
        /// Same period query without the ECF filter, covering every ECF, with the same end-of-day
        /// extension.
        /// </summary>
        internal static List<Data.Quitacao> RecuperarQuitacoesPorPeriodoECF(DateTime dataInicial, DateTime dataFinal)
        {
            dataFinal = dataFinal.AddHours(23);
            dataFinal = dataFinal.AddMinutes(59);
            dataFinal = dataFinal.AddSeconds(59);

            return DAO.Query<Data.Quitacao>(Sistema.Sessao)
                    .Where(quitacao => quitacao.DataMovimentoECF >= dataInicial && quitacao.DataMovimentoECF <= dataFinal)
                    .OrderBy(quitacao => quitacao.ECF.NumeroUsuario)
                    .ToList();
        }

        /// <summary>
        /// Warns about cheques used as change that were left unsettled, as detected by the flag
        /// that EfetivarQuitacaoChequesUsadosComoTroco leaves at "1" when it does not finish.
        /// </summary>
        public static void VerificarQuitacaoChequesPendente(bool recuperandoVendaPendente)
        {
            string existeQuitacaoPendente = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.ExisteQuitacaoChequesPendentesUltimaOperacao);

            // Clears the flag before warning, so the warning is shown at most once. No warning is
            // shown when a pending sale is being recovered.
            if (existeQuitacaoPendente != null && existeQuitacaoPendente == "1")
            {
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ExisteQuitacaoChequesPendentesUltimaOperacao, "0");

                if (!recuperandoVendaPendente)
                {
                    string msg = "ATENÇÃO! Os cheques usados como troco na última operação NÃO foram quitados!\r\n\r\nCaso a operação tenha sido concluída, é necessário fazer a quitação manualmente no PFWin!";
                    Util.GerarLog(TiposLog.Erro, "Mensagem apresentada: " + msg);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msg, TiposMensagem.Alerta);
                }
            }
        }

        /// <summary>
        /// Returns the same object it was given. A null quitação, an employee already set, or the
        /// profile not being "s" all pass through unchanged.
        /// </summary>
        public static Data.Quitacao IdentificarFuncionarioResponsavel(Data.Quitacao quitacao)
        {
            if (quitacao != null)
            {
                // A responsible employee is required only when the profile that ties cheque change
                // to the operator is enabled. Cancelling keeps asking until one is given.
                if (quitacao.Funcionario == null || quitacao.Funcionario.Id <= 0)
                {
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TrocoEmChequeVinculadoOperador) == "s")
                    {
                        Data.Funcionario funcionario = null;
                        bool continuarSolicitacao = false;

                        do
                        {
                            continuarSolicitacao = false;
                            RetornoComunicacaoUsuario ret = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario("funcionário responsável");

                            // Only Cancelado repeats the request. Any other result assigns
                            // Conteudo as a Data.Funcionario, which may be null.
                            if (ret.Resultado == TiposRetornoComunicacaoUsuario.Cancelado)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A identificação do funcionário é obrigatória.", TiposMensagem.Informacao, "Quitação");
                                continuarSolicitacao = true;
                            }
                            else
                            {
                                funcionario = ret.Conteudo as Data.Funcionario;
                            }
                        } while (continuarSolicitacao);

                        quitacao.Funcionario = funcionario;
                    }
                }
            }

            return quitacao;
        }
        #endregion
    }
}
