/*
 * Settles a customer's open receivables at the register and writes the settlement to the
 * back-office database, the fiscal printer and the local store. SolicitarQuitacao drives the
 * operator dialogs: it loads open notes or bounced cheques, nets invoices against credits, and
 * turns any surplus or shortfall into a new credit, interest, debit or discount. FinalizarQuitacao
 * then calls EfetivarQuitacaoDocumentosCliente, which takes new receipt ids and posts one batch of
 * inserts and updates; after that it saves locally and prints the voucher or a cash withdrawal.
 * ObterDadosRequisicoes builds the statement of settled notes, and a persisted flag lets
 * VerificarQuitacaoChequesPendente detect cheque-as-change settlements that never completed.
 */
using RenlaZa.Reports.Data;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Input;
using PF = Melnorel.RenlaZa.Data.Enum.PerfisLogicos;

namespace Melnorel.RenlaZa.Business
{
    public class Quitacao
    {
        #region Propriedades Estáticas

        /// <summary>
        /// Cached length of the OBSERVACAO column of CHEQUE_EMITIDO in the back-office database.
        /// While it is 0, EfetivarQuitacaoDocumentosCliente adds a catalog query to its batch
        /// whenever own cheques come with an observation text. Once a nonzero length is read it
        /// stays for the life of the process, so the catalog is queried at most until the first
        /// success.
        /// </summary>
        private static int tamanhoCampoObsChequeTrocoPFWin = 0;

        /// <summary>
        /// Totalizer index passed to ComunicacaoECF.ImprimirRecebimentoNaoFiscal when
        /// FinalizarQuitacao prints the non-fiscal receipt of a regular settlement.
        /// </summary>
        public static int IndiceTotalizadorNaoFiscalECFQuitacao { get; set; }

        public static int IndiceTotalizadorNaoFiscalECFQuitacaoChequesTerceiros { get; set; }

        #endregion

        #region Métodos Estáticos Públicos

        /// <summary>
        /// Returns the settlement still to be paid, or null. Null comes back on any cancel or
        /// error, and also when the settlement was already finalized here because it was a refund
        /// or had nothing to pay.
        /// </summary>
        public static Data.Quitacao SolicitarQuitacao()
        {
            // A false return from ComunicacaoECF.GravarDadosUltimaReducaoZ ends the operation
            // before the operator sees any prompt.
            if (!ComunicacaoECF.GravarDadosUltimaReducaoZ())
            {
                return null;
            }
            #region Pré-Validação

            #region Apresentar Itens da Lista de Opções

            // The three option ids drive everything below: 3 selects bounced cheques by CPF/CNPJ,
            // 2 selects the client's bounced cheques, and 1 selects notes and credits.
            List<Melnorel.RenlaZa.Data.Interfaces.ItemListaOpcoes> listaItens = new List<Melnorel.RenlaZa.Data.Interfaces.ItemListaOpcoes>();

            listaItens.Add(new Data.Interfaces.ItemListaOpcoes(1, "Recebimento de clientes (Notas a Prazo/Haver)"));
            listaItens.Add(new Data.Interfaces.ItemListaOpcoes(2, "Quitação de cheques devolvidos de clientes cadastrados"));
            listaItens.Add(new Data.Interfaces.ItemListaOpcoes(3, "Quitação de cheques devolvidos (consulta por CPF/CNPJ)"));

            // Any result other than Ok from the option list, such as a cancel, ends the flow with
            // null.
            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Quitação", listaItens, true, false, "Selecione o tipo de quitação");

            if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OK)
            {
                return null;
            }

            ItemListaOpcoes item = (ItemListaOpcoes)retorno.Conteudo;

            #endregion 

            // Running amounts shared by both branches. valorHaver ends up as the amount to be
            // charged. valorExtrato sums the debts and valorHaverDocumentos sums the selected
            // credits. valor holds the net of the two, and valorCalculado is the amount the
            // operator entered on a refund.
            bool devolucao = false;
            decimal valorCalculado = 0;
            decimal valorHaver = 0;
            decimal valorExtrato = 0;
            decimal valorHaverDocumentos = 0;
            decimal valor = 0;

            // The settlement object is filled step by step. It becomes PDV.QuitacaoAtual only
            // after the observation has been entered.
            var quitacao = new Data.Quitacao();

            #endregion  
                        
            // Option 3 needs no registered client, because the cheques are found by the CPF/CNPJ
            // given at the register.
            if (item.Id == 3)//CONSULTA POR CPF/CNPJ
            {
                //recupera o CPF/CNPJ
                string cpfCliente = string.Empty;
                Data.Pessoa cliFide = null;
                bool pedirEmitirNotaFiliacaoClienteOuDependente = false;
                // Only the CPF/CNPJ is used here. The other out values from the consumer
                // identification are ignored.
                PDV.VerificarIdentificacaoConsumidorCupom(out cpfCliente, out cliFide, out pedirEmitirNotaFiliacaoClienteOuDependente);

                // An empty or blank CPF/CNPJ means the identification was skipped, so the flow
                // stops.
                if (Util.IsNullOrTrimEmpty(cpfCliente))
                {
                    return null;
                }

                //busca os cheques devolvidos desse CPF/CNPJ, já na retaguarda
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando cheques");

                bool erro = false;
                // Any exception is reported to the operator inside the query method, which then
                // sets erro. In that case the flow stops silently here.
                var cheques = recuperarChequesDevolvidosEmAbertoCliente(cpfCliente, out erro);

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                if(erro)
                {
                    return null;
                }

                // A null or empty list means the query worked but found no open cheques for that
                // document number.
                if (Util.IsNullOrEmpty(cheques))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum cheque devolvido foi encontrado para esse CPF/CNPJ.", TiposMensagem.Informacao);
                    return null;
                }

                #region Selecionar Documentos Para Pagamento

                // Grid columns are bound by property name to DocumentoQuitacaoPostoFacil. The
                // names must match the properties filled in
                // recuperarChequesDevolvidosEmAbertoCliente.
                List<ColunaGridSelecao> listaColunas = new List<ColunaGridSelecao>();
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Débito", Propriedade = "DataMovimento", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Data });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Emissão", Propriedade = "DataEmissao", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Data });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Valor (R$)", Propriedade = "ValorTotal", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Float });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Banco", Propriedade = "Banco", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Integer });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Agência", Propriedade = "Agencia", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Integer });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Conta Corrente", Propriedade = "ContaCorrente", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Integer });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Núm. Cheque", Propriedade = "NumeroDocumento", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Integer });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Titular", Propriedade = "Usuario", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Texto });

                // A null Conteudo from the selection grid ends the flow. Otherwise it is expected
                // to be a List<object> of the chosen rows.
                var chequesSelecionados = CacheDados.ComunicacaoUsuario.SolicitarItensQuitacao("Cheques devolvidos", listaColunas, cheques, "Selecione os cheques para serem quitados", false, false, 0, null).Conteudo;
                if (chequesSelecionados == null)
                {
                    return null;
                }

                #endregion

                var docsSelecionados = (List<object>)chequesSelecionados;

                if (docsSelecionados.Count == 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum cheque foi selecionado para quitação.", TiposMensagem.Informacao);
                    return null;
                }

                #region Montar Dados Finais Da Quitação

                quitacao.NumeroCPFCNPJ = cpfCliente;

                // The client is attached only when the CPF/CNPJ matches a registered client, so
                // Cliente may stay unset on this path.
                var clientePFWin = Cliente.RecuperarPorCPF_CNPJ(cpfCliente);
                if (clientePFWin != null)
                    quitacao.Cliente = clientePFWin;

                quitacao.DocumentosQuitacao = new List<DocumentoQuitacaoPostoFacil>();

                // Every selected cheque is settled in full, so the amount due is the plain sum.
                // For example, cheques of 120.00 and 80.00 give 200.00.
                foreach (DocumentoQuitacaoPostoFacil cheque in docsSelecionados)
                {
                    quitacao.DocumentosQuitacao.Add(cheque);
                    valor += cheque.ValorTotal;
                }

                // No amount dialog is shown on this path. The sum goes straight to valorHaver, and
                // devolucao stays false.
                valorHaver = valor;

                #endregion
            }
            else
            {
                //Selecionar o Cliente
                Data.Cliente clienteIdentificado = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoCliente("Identificação do Cliente", "Selecione o cliente para a quitação").Conteudo as Data.Cliente;
                // Options 1 and 2 both need a registered client, whose id drives the back-office
                // procedure query.
                if (clienteIdentificado == null)
                {
                    return null;
                }

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando documentos");

                bool erro = false;
                // The query returns notes, credits and bounced cheques of this client together,
                // ordered by movement date. The type filter is applied below.
                List<DocumentoQuitacaoPostoFacil> docsCarregados = RecuperarNotasAbertoCliente(clienteIdentificado.Id, out erro);

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                if (erro)
                {
                    return null;
                }

                string titulo = "Quitação";
                string mensagemAdicional = string.Empty;
                bool mensagemColocarNumeroItem = false;
                // Option 2 keeps only bounced cheques (CHQ). Option 1 keeps everything else,
                // including credits (HAV), which later count against the debts.
                if (item.Id == 2)//CHEQUE
                {
                    docsCarregados = docsCarregados.Where(c => c.Documento == "CHQ").ToList();
                    mensagemAdicional = "Selecione os cheques para serem quitados";
                    mensagemColocarNumeroItem = true;
                }
                else if (item.Id == 1) //NOTA
                {
                    docsCarregados = docsCarregados.Where(c => c.Documento != "CHQ").ToList();
                    mensagemAdicional = "Selecione os documentos para serem quitados";
                }

                // Remove boleto se não permitido pelo perfil 456 
                if (LeituraPerfis.LerValorPerfilGenerico(PF.Perfil456_QuitarBoletoPelaRetaguardaPFWin) == "n")
                    docsCarregados = docsCarregados.Where(c => c.Documento != "BLQ").ToList();

                #region Selecionar Documentos Para Pagamento

                // This check runs after both filters, so a client who has documents only of the
                // other kind still gets the "nothing found" message.
                if (Util.IsNullOrEmpty(docsCarregados))
                {
                    if (item.Id == 1)                        
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum documento em aberto foi encontrado para esse cliente.", TiposMensagem.Informacao);
                    else
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum cheque devolvido foi encontrado para esse cliente.", TiposMensagem.Informacao);
                    return null;
                }

                // Notes get interest and discount/surcharge columns. Cheques get a wider user
                // column in their place, because mensagemColocarNumeroItem is true only for option
                // 2.
                List<ColunaGridSelecao> listaColunas = new List<ColunaGridSelecao>();
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Data Doc.", Propriedade = "DataMovimento", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Data });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Data Venc.", Propriedade = "DataVencimento", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Data });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Doc.", Propriedade = "Documento", LarguraMinima = 30, TipoCampo = TiposCampoPesquisa.Texto });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Num. Doc.", Propriedade = "NumeroDocumentoFormatado", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Integer });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Valor (R$)", Propriedade = "ValorTotal", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Float });
                if (mensagemColocarNumeroItem)
                {
                    listaColunas.Add(new ColunaGridSelecao { Descricao = "Usuário", Propriedade = "Usuario", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.Texto });
                }
                else
                {
                    listaColunas.Add(new ColunaGridSelecao { Descricao = "Juros (R$)", Propriedade = "ValorJuros", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Float });
                    listaColunas.Add(new ColunaGridSelecao { Descricao = "Desc/Acr (R$)", Propriedade = "Desconto_Acrescimo", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Float });
                    listaColunas.Add(new ColunaGridSelecao { Descricao = "Usuário", Propriedade = "Usuario", LarguraMinima = 120, TipoCampo = TiposCampoPesquisa.Texto });
                }
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Placa", Propriedade = "Placa", LarguraMinima = 60, TipoCampo = TiposCampoPesquisa.Texto });

                object docsSelecionados;
                // In development mode the grid also receives the identified client and extra
                // settings. Both calls return the chosen rows the same way.
                if (Sistema.ModoDesenvolvimento)
                {
                    docsSelecionados = CacheDados.ComunicacaoUsuario.SolicitarItensQuitacao(titulo, listaColunas, docsCarregados, mensagemAdicional, !mensagemColocarNumeroItem, false, 0, null, true, clienteIdentificado, false).Conteudo;
                }
                else
                {
                    docsSelecionados = CacheDados.ComunicacaoUsuario.SolicitarItensQuitacao(titulo, listaColunas, docsCarregados, mensagemAdicional, !mensagemColocarNumeroItem, false, 0, null).Conteudo;
                }

                if (docsSelecionados == null)
                {
                    return null;
                }

                #endregion

                #region Montar Dados Finais Da Quitacao

                quitacao.DocumentosQuitacao = new List<DocumentoQuitacaoPostoFacil>();

                int countDocumentosPosteriorMovCaixa = 0;
                IList<DocumentoQuitacaoPostoFacil> documentosBloqueados = new List<DocumentoQuitacaoPostoFacil>();
                bool contemExtrato = false;

                // Each chosen row is first screened. Documents dated after the register's movement
                // date, and blocked invoices, are dropped before any amount is added.
                foreach (DocumentoQuitacaoPostoFacil doc in (List<object>)docsSelecionados)
                {
                    //verificar se o documento pode ser quitado
                    //não pode quitar se for documento posterior a data movimento do caixa
        
                    if (doc.DataMovimento > Sistema.UltimoCaixa.DataMovimento)
                    {
                        countDocumentosPosteriorMovCaixa++;
                        continue;
                    }

                    bool documentoBloqueado;
                    // A document is blocked when it is a slip linked to an unauthorized invoice,
                    // or an NF whose status is known and is not Autorizada. An NF with no status
                    // at all is not blocked.
                    if (doc.BoletoVinculadoNFNaoAutorizada)
                        documentoBloqueado = true;
                    else
                        documentoBloqueado = doc.Documento.Trim() == "NF" && doc.StatusNFPFWin.HasValue && doc.StatusNFPFWin.Value != StatusNfPfWin.Autorizada;

                    if (documentoBloqueado)
                    {
                        documentosBloqueados.Add(doc);
                        continue;
                    }

                    quitacao.DocumentosQuitacao.Add(doc);

                    // Credits (HAV) are added up separately, so they can be subtracted from the
                    // debts. Every other document adds its total, its positive interest and its
                    // net discount/surcharge.
                    if (doc.Documento == "HAV")
                    {
                        valorHaverDocumentos += doc.ValorTotal;
                    }
                    else
                    {
                        //acerta os juros
                        if (doc.ValorJuros > 0)
                        {
                            // Only positive interest is added. For example, a note of 100.00 with
                            // interest 5.00 and Desconto_Acrescimo of -3.00 contributes 102.00 to
                            // valorExtrato.
                            valorExtrato += doc.ValorTotal + doc.ValorJuros;
                        }
                        else
                        {
                            valorExtrato += doc.ValorTotal;
                        }

                        if (doc.Desconto_Acrescimo != 0)
                        {
                            valorExtrato += doc.Desconto_Acrescimo;
                        }
                    }

                    // contemExtrato only changes the wording of the debit/discount choice further
                    // down. A debit on a settlement that includes a statement (EXT) makes
                    // EfetivarQuitacaoDocumentosCliente create a new statement.
                    if (doc.Documento == "EXT")
                    {
                        contemExtrato = true;
                    }
                }

                // Both warnings come after the loop, so the operator sees each problem once no
                // matter how many documents it affects.
                if (countDocumentosPosteriorMovCaixa > 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Foi selecionado pelo menos um documento de uma data de movimento posterior à data de movimento do caixa atual. A seleção " +
                       "desses documentos será desconsiderada, pois eles não podem ser quitados agora.", TiposMensagem.Advertencia);
                }

                if (!Util.IsNullOrEmpty(documentosBloqueados))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarGridInformativo("Quitação", listaColunas, documentosBloqueados.ToList(), "Os documentos abaixo não serão quitados, pois não é possível efetuar quitação de notas com status diferente de AUTORIZADA.");
                }

                // If every selected row was dropped as future-dated or blocked, nothing is left to
                // settle and the flow ends.
                if (Util.IsNullOrEmpty(quitacao.DocumentosQuitacao))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum documento foi selecionado para quitação.", TiposMensagem.Informacao);
                    return null;
                }

                // The net due is debts minus credits. For example, debts of 100.00 and credits of
                // 150.00 give -50.00. The sign is flipped to 50.00 and devolucao is set, so the
                // client gets money back.
                valor = valorExtrato - valorHaverDocumentos;

                if (valor < 0)
                {
                    //inverte o sinal
                    valor *= -1;

                    devolucao = true;
                }

                quitacao.Cliente = clienteIdentificado;

                // Bounced cheques (option 2) have no interest or discount logic, so the net is
                // charged as is, with no amount dialog.
                if (item.Id == 2) //CHEQUE
                {
                    valorHaver = valor;
                }
                else
                {
                    bool informandoValor = false;
                    // When all four profile values say "n"/"0", the dialog is told not to let the
                    // operator change the amount to be paid.
                    bool permitirInformarValor = permitirInformarValorPagar();

                    //caso o recebimento estiver parcial, abrir a mesma tela de recebimento, para informar o valor que esta sendo recebido
                    while (!informandoValor)
                    {
                        // The dialog gets the credit total and the debt total separately. Its
                        // Conteudo is converted to the amount the operator entered.
                        RetornoComunicacaoUsuario retornoQuitacao = CacheDados.ComunicacaoUsuario.SolicitarInformacoesQuitacao(valorHaverDocumentos, valorExtrato, permitirInformarValor);

                        if (retornoQuitacao.Resultado != TiposRetornoComunicacaoUsuario.OK)
                            return null;

                        var valorInformadoUsuario = Convert.ToDecimal(retornoQuitacao.Conteudo);

                        // On a refund, the entered amount is what is paid out. If it is below the
                        // net credit, the rest can stay with the client as a new credit.
                        if (devolucao)
                        {
                            valorCalculado = valorInformadoUsuario;
                            // For example, a net credit of 50.00 with 30.00 entered leaves 20.00
                            // as a new credit, and the refund voucher later covers 30.00. Entering
                            // 50.00 or more creates no credit and ends the loop.
                            if (valor > valorCalculado)// Gera haver
                            {
                                // primeiro pergunta se o usuario deseja gerar um haver
                                decimal valorHaverGerado = valor - valorCalculado;

                                // Declining the new credit returns to the amount dialog, because a
                                // refund below the net credit is not allowed without it.
                                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Deseja lançar a diferença ({0:c}) como um novo Haver para o cliente?", valorHaverGerado), TiposMensagem.Advertencia))
                                {
                                    continue;
                                }

                                HaverAdiantamento haverGerado = new HaverAdiantamento();
                                haverGerado.DataHoraCPU = DateTime.Now;
                                haverGerado.Cliente = clienteIdentificado;
                                haverGerado.Valor = Convert.ToDouble(valorHaverGerado);
                                haverGerado.Tipo = TiposHaverAdiantamento.Adiantamento;
                                haverGerado.TipoDocumento = TiposDocumentoHaver.Caixa;
                                haverGerado.Caixa = Sistema.UltimoCaixa;
                                // Unlike the credits built on the non-refund path, this one is
                                // flagged for the replication queue and gets no Situacao.
                                haverGerado.ColocarNaFilaReplicacao = true;
                                haverGerado.EmpresaId = Sistema.IdEmpresa;

                                quitacao.HaverGerado = haverGerado;
                            }

                            informandoValor = true;
                        }
                        else
                        {
                            // valorHaver holds the entered amount for now. A branch that accepts
                            // the amount sets it again, and a rejected amount is overwritten on
                            // the next round.
                            valorHaver = valorInformadoUsuario;
                            // Overpayment: the surplus becomes either a credit for the client or
                            // interest, depending on parameters 380 and 124.
                            if (valorInformadoUsuario > valor)// Gera haver
                            {
                                // primeiro pergunta se o usuario deseja gerar um haver
                                decimal valorHaverGerado = valorInformadoUsuario - valor;

                                // The two values are compared as raw strings: "s"/"0" allows only
                                // a credit, "n" with a nonzero value allows only interest, and "s"
                                // with a nonzero value offers a choice. With "n"/"0" no branch
                                // matches and the amount dialog simply comes back.
                                string matriculaParametrizada = LeituraPerfis.LerValorPerfilGenerico(PF.Parametro380_DescontoQuitacaoFuncConv);
                                string percentualDescontoMaximo = LeituraPerfis.LerValorPerfilGenerico(PF.Parametro124_DescontoMaximoQuitacaoPercentual);
                                bool liberaHaverGerado = matriculaParametrizada == "s" && percentualDescontoMaximo == "0";
                                bool liberaJuros = matriculaParametrizada == "n" && percentualDescontoMaximo != "0";

                                if (liberaHaverGerado)
                                {
                                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Deseja lançar a diferença ({0:c}) como Haver para o cliente?", valorHaverGerado), TiposMensagem.Advertencia))
                                    {
                                        continue;
                                    }

                                    // The surplus must stay within the R$ 30,000.00 ceiling of
                                    // validarValorInformado. Otherwise the dialog is shown again.
                                    if (!validarValorInformado(valorHaverGerado, "Haver gerado"))
                                    {
                                        continue;
                                    }

                                    valorHaver = valorInformadoUsuario;
                                    informandoValor = true;

                                    // The new credit is built in memory only. It is written to
                                    // HAVER_ADIANTAMENTO by EfetivarQuitacaoDocumentosCliente, and
                                    // only when a payment receipt id was generated.
                                    HaverAdiantamento haverGenerico = new HaverAdiantamento();
                                    haverGenerico.DataHoraCPU = DateTime.Now;
                                    haverGenerico.Cliente = clienteIdentificado;
                                    haverGenerico.EmpresaId = Sistema.IdEmpresa;
                                    haverGenerico.TipoDocumento = TiposDocumentoHaver.Caixa;
                                    haverGenerico.Caixa = Sistema.UltimoCaixa;
                                    haverGenerico.Tipo = TiposHaverAdiantamento.Adiantamento;
                                    haverGenerico.Valor = Convert.ToDouble(valorHaverGerado);
                                    haverGenerico.Situacao = SituacoesNotaPrazo.Liberada;
                                    haverGenerico.ColocarNaFilaReplicacao = false;
                                    quitacao.HaverGerado = haverGenerico;
                                }
                                else if (liberaJuros)
                                {
                                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Deseja lançar o valor adicional ({0:c}) como juros?", valorHaverGerado), TiposMensagem.Advertencia))
                                    {
                                        continue;
                                    }

                                    if (!validarValorInformado(valorHaverGerado, "Juros"))
                                    {
                                        continue;
                                    }

                                    // For example, a net due of 200.00 with 220.00 entered gives
                                    // 20.00 of interest, which is 10%. With a limit of "5" this is
                                    // rejected with a cap of R$ 10.00 and the dialog returns.
                                    decimal percentualJuros = valor == 0 ? decimal.MaxValue : valorHaverGerado / valor * 100;
                                    if (percentualJuros > decimal.Parse(percentualDescontoMaximo))
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O valor dos juros não pode ultrapassar {0}% (R$ {1})", percentualDescontoMaximo, (decimal.Parse(percentualDescontoMaximo) * valor / 100).ToString("0.00")), TiposMensagem.Advertencia);
                                    else
                                    {
                                        informandoValor = true;
                                        quitacao.JurosGerado = Convert.ToDouble(valorHaverGerado);
                                        valorHaver = valorInformadoUsuario;
                                    }
                                }
                                else if (matriculaParametrizada == "s" && percentualDescontoMaximo != "0")
                                {
                                    string mensagemConfirmar = string.Format("Se confirmada esta operação, o valor adicional (R$ {0}) poderá ser lançado como crédito para o cliente (“Haver”), ou como juros.\r\n\r\nSelecione a opção apropriada.", valorHaverGerado.ToString("0.00"));

                                    List<CaracteristicasBotao> botoesMensagem = new List<CaracteristicasBotao>();
                                    botoesMensagem.Add(new CaracteristicasBotao { Id = 1, Caption = "Crédito/Haver", TeclaAtalho = Key.F1, LarguraBotao = 135 });
                                    botoesMensagem.Add(new CaracteristicasBotao { Id = 2, Caption = "Juros", TeclaAtalho = Key.F2, LarguraBotao = 120 });
                                    botoesMensagem.Add(new CaracteristicasBotao { Id = 3, Caption = "Cancelar", TeclaAtalho = Key.Escape, LarguraBotao = 120, NomeArquivoImagem = "Cancelar48.png" });
                                    int retornoMensagem = CacheDados.ComunicacaoUsuario.ApresentarMensagemTresBotoesPersonalizados("Quitação", mensagemConfirmar, TiposMensagem.Pergunta, false, botoesMensagem);
                                    if (retornoMensagem == 1)
                                    {
                                        // If the surplus exceeds the validation ceiling, this
                                        // branch leaves the loop flag unset, so the amount dialog
                                        // is shown again.
                                        if (validarValorInformado(valorHaverGerado, "Haver gerado"))
                                        {
                                            informandoValor = true;
                                            HaverAdiantamento haverGenerico = new HaverAdiantamento();
                                            haverGenerico.DataHoraCPU = DateTime.Now;
                                            haverGenerico.Cliente = clienteIdentificado;
                                            haverGenerico.EmpresaId = Sistema.IdEmpresa;
                                            haverGenerico.TipoDocumento = TiposDocumentoHaver.Caixa;
                                            haverGenerico.Caixa = Sistema.UltimoCaixa;
                                            haverGenerico.Tipo = TiposHaverAdiantamento.Adiantamento;
                                            haverGenerico.Valor = Convert.ToDouble(valorHaverGerado);
                                            haverGenerico.Situacao = SituacoesNotaPrazo.Liberada;
                                            haverGenerico.ColocarNaFilaReplicacao = false;
                                            quitacao.HaverGerado = haverGenerico;
                                            valorHaver = valorInformadoUsuario;
                                        }
                                    }
                                    else if (retornoMensagem == 2)
                                    {
                                        if (!validarValorInformado(valorHaverGerado, "Juros"))
                                            continue;
                                        // Same percentage rule as the interest-only branch. For
                                        // example, 20.00 over 200.00 is 10%, compared with the
                                        // value of parameter 124.
                                        decimal percentualJuros = valor == 0 ? decimal.MaxValue : valorHaverGerado / valor * 100;
                                        if (percentualJuros > decimal.Parse(percentualDescontoMaximo))
                                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O valor dos juros não pode ultrapassar {0}% (R$ {1})", percentualDescontoMaximo, (decimal.Parse(percentualDescontoMaximo) * valor / 100).ToString("0.00")), TiposMensagem.Advertencia);
                                        else
                                        {
                                            informandoValor = true;
                                            quitacao.JurosGerado = Convert.ToDouble(valorHaverGerado);
                                            valorHaver = valorInformadoUsuario;
                                        }
                                    }
                                }
                            }
                            else if (valorInformadoUsuario == valor)
                                informandoValor = true;
                            else if (valorInformadoUsuario < valor)
                            {
                                // primeiro pergunta se o usuario deseja lançar um Débito/Vale
                                decimal valorVale = valor - valorInformadoUsuario;

                                string matriculaParametrizada = LeituraPerfis.LerValorPerfilGenerico(PF.Parametro381_DescontoQuitacaoFuncConv);
                                // Parameter 125 is parsed below as a percentage, in the same way
                                // as parameter 124 on the surplus side.
                                string percentualDescontoMaximo = LeituraPerfis.LerValorPerfilGenerico(PF.Parametro125_DescontoMaximoQuitacaoValor);

                                bool liberaDebito = matriculaParametrizada == "s" && percentualDescontoMaximo == "0";
                                bool liberaDesconto = matriculaParametrizada == "n" && percentualDescontoMaximo != "0";
                                // Debit-only mode has no amount ceiling or percentage check. Any
                                // remainder the operator confirms is recorded.
                                if (liberaDebito)
                                {
                                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Deseja lançar a diferença ({0:c}) como Débito para o cliente?", valorVale), TiposMensagem.Advertencia))
                                    {
                                        continue;
                                    }

                                    // Novo DÉBITO/VALE
                                    HaverAdiantamento adiantamentoGenerico = new HaverAdiantamento();
                                    adiantamentoGenerico.DataHoraCPU = DateTime.Now;
                                    adiantamentoGenerico.Cliente = clienteIdentificado;
                                    adiantamentoGenerico.EmpresaId = Sistema.IdEmpresa;
                                    adiantamentoGenerico.TipoDocumento = TiposDocumentoHaver.Caixa;
                                    adiantamentoGenerico.Caixa = Sistema.UltimoCaixa;
                                    adiantamentoGenerico.Tipo = TiposHaverAdiantamento.Debito;
                                    adiantamentoGenerico.Valor = Convert.ToDouble(valorVale);
                                    adiantamentoGenerico.Situacao = SituacoesNotaPrazo.Liberada;
                                    adiantamentoGenerico.ColocarNaFilaReplicacao = false;
                                    quitacao.AdiantamentoGerado = adiantamentoGenerico;

                                    informandoValor = true;
                                    valorHaver = valorInformadoUsuario;
                                }
                                else if (liberaDesconto)
                                {
                                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Deseja lançar a diferença ({0:c}) como desconto?", valorVale), TiposMensagem.Advertencia))
                                    {
                                        continue;
                                    }

                                    // For example, a net due of 200.00 with 180.00 entered gives a
                                    // 20.00 discount, which is 10%. It is accepted only if that
                                    // does not exceed the value of parameter 125.
                                    decimal percentualDesconto = valorVale / valor * 100;
                                    if (percentualDesconto > decimal.Parse(percentualDescontoMaximo))
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O valor do desconto não pode ultrapassar {0}% (R$ {1})", percentualDescontoMaximo, (decimal.Parse(percentualDescontoMaximo) * valor / 100).ToString("0.00")), TiposMensagem.Advertencia);
                                    else
                                    {
                                        quitacao.DescontoGerado = Convert.ToDouble(valorVale);
                                        informandoValor = true;
                                        valorHaver = valorInformadoUsuario;
                                    }
                                }
                                else if (matriculaParametrizada == "s" && percentualDescontoMaximo != "0")
                                {
                                    // When a statement (EXT) is being settled, the debit option
                                    // says a new statement will be produced, because a debit
                                    // together with an EXT makes EfetivarQuitacaoDocumentosCliente
                                    // insert an EXTRATO row.
                                    string mensagemConfirmar = string.Format("Se confirmada esta operação, o valor restante (R$ {0}) poderá ser lançado como débito para o cliente ({1}) ou como desconto.\r\n\r\nSelecione a opção apropriada.", valorVale.ToString("0.00"),
                                        contemExtrato ? "nesse caso será gerado um novo extrato" : "“Adiantamento/Vale”");

                                    List<CaracteristicasBotao> botoesMensagem = new List<CaracteristicasBotao>();
                                    botoesMensagem.Add(new CaracteristicasBotao { Id = 1, Caption = "Débito", TeclaAtalho = Key.F1, LarguraBotao = 120 });
                                    botoesMensagem.Add(new CaracteristicasBotao { Id = 2, Caption = "Desconto", TeclaAtalho = Key.F2, LarguraBotao = 120 });
                                    botoesMensagem.Add(new CaracteristicasBotao { Id = 3, Caption = "Cancelar", TeclaAtalho = Key.Escape, LarguraBotao = 120, NomeArquivoImagem = "Cancelar48.png" });
                                    int retornoMensagem = CacheDados.ComunicacaoUsuario.ApresentarMensagemTresBotoesPersonalizados("Quitação", mensagemConfirmar, TiposMensagem.Pergunta, false, botoesMensagem);
                                    // The debit choice here skips the confirmation and the ceiling
                                    // check that the debit-only branch also does without. It
                                    // records the remainder directly.
                                    if (retornoMensagem == 1)//DÉBITO
                                    {
                                        // Novo DÉBITO/VALE
                                        HaverAdiantamento adiantamentoGenerico = new HaverAdiantamento();
                                        adiantamentoGenerico.DataHoraCPU = DateTime.Now;
                                        adiantamentoGenerico.Cliente = clienteIdentificado;
                                        adiantamentoGenerico.EmpresaId = Sistema.IdEmpresa;
                                        adiantamentoGenerico.TipoDocumento = TiposDocumentoHaver.Caixa;
                                        adiantamentoGenerico.Caixa = Sistema.UltimoCaixa;
                                        adiantamentoGenerico.Tipo = TiposHaverAdiantamento.Debito;
                                        adiantamentoGenerico.Valor = Convert.ToDouble(valorVale);
                                        adiantamentoGenerico.Situacao = SituacoesNotaPrazo.Liberada;
                                        adiantamentoGenerico.ColocarNaFilaReplicacao = false;
                                        quitacao.AdiantamentoGerado = adiantamentoGenerico;

                                        informandoValor = true;
                                        valorHaver = valorInformadoUsuario;
                                    }
                                    else if (retornoMensagem == 2)//desconto
                                    {
                                        // Discount limit check, the same as in the discount-only
                                        // branch. A rejected value only shows the cap, and the
                                        // dialog returns.
                                        decimal percentualDesconto = valorVale / valor * 100;
                                        if (percentualDesconto > decimal.Parse(percentualDescontoMaximo))
                                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O valor do desconto não pode ultrapassar {0}% (R$ {1})", percentualDescontoMaximo, (decimal.Parse(percentualDescontoMaximo) * valor / 100).ToString("0.00")), TiposMensagem.Advertencia);
                                        else
                                        {
                                            quitacao.DescontoGerado = Convert.ToDouble(valorVale);
                                            informandoValor = true;
                                            valorHaver = valorInformadoUsuario;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                #endregion
            }

            #region Solicita Observação da Quitação
            //pede a observação!!!
            bool confirmarObservacao = false;
            RetornoComunicacaoUsuario retornoObservacao = null;

            // Leaving the observation prompt asks whether to cancel the whole settlement.
            // Answering no shows the prompt again, and answering yes leaves a non-Ok result that
            // ends the flow below.
            do
            {
                confirmarObservacao = false;
                retornoObservacao = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico(Util.ApplicationName, "Observação da quitação", null, null, true, false, string.Empty);

                if (retornoObservacao.Resultado != TiposRetornoComunicacaoUsuario.OK)
                {
                    confirmarObservacao = !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação de quitação?", TiposMensagem.Pergunta);
                }
            } while (confirmarObservacao);

            if (retornoObservacao.Resultado != TiposRetornoComunicacaoUsuario.OK)
            {
                return null;
            }

            #endregion

            // The observation is cut to 96 characters before it is stored. FinalizarQuitacao later
            // copies it, cut to 100, into the cash withdrawal it may create.
            quitacao.Observacao = Util.SubstringEx(retornoObservacao.Conteudo.ToString(), 96);

            quitacao.DataHoraCPU = DateTime.Now;
            quitacao.Caixa = Sistema.UltimoCaixa;
            quitacao.Devolucao = devolucao;
            // The printer data and its movement date are taken now.
            // RecuperarQuitacoesPorPeriodoECF later filters on exactly these two fields.
            quitacao.ECF = ComunicacaoECF.DadosECFAtual;
            quitacao.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
            // EmAndamento stays true until FinalizarQuitacao has posted to the back office.
            quitacao.EmAndamento = true;

            // The settlement becomes the register's current one before any finalization, including
            // the immediate finalization below.
            PDV.QuitacaoAtual = quitacao;
                                
            // A refund, or a settlement with nothing to charge, is finalized and printed right
            // here, and null is returned. Anything else is returned with its amount still to be
            // paid.
            if (devolucao || valorHaver == 0)
            {
                if (devolucao)
                {
                    // A refund is stored as a negative total. For example, paying out 30.00 gives
                    // ValorTotal -30.00, which drives the withdrawal in FinalizarQuitacao and
                    // val_pago in the receipt insert.
                    quitacao.ValorTotal = Convert.ToDouble(valorCalculado * -1);
                }
                if (FinalizarQuitacao(quitacao))
                {
                    ImprimirRelatoriosQuitacao(quitacao);
                }
                return null;
            }
            else
            {
                // ValorTotal is the amount the operator agreed to. It already includes any surplus
                // taken as credit or interest, and any shortfall left as debit or discount.
                quitacao.ValorTotal = Convert.ToDouble(valorHaver); //Coloca valor discriminado na quitação
                return quitacao;
            }
        }

        /// <summary>
        /// Posts the settlement to the back office, marks it as done, saves it to the register, and
        /// prints the fiscal voucher. It returns false only when the back-office posting fails, in
        /// which case nothing is saved or printed.
        /// </summary>
        internal static bool FinalizarQuitacao(Data.Quitacao quitacao)
        {
            // The responsible employee is asked for first, because the back-office receipts and
            // cheque updates write funcionario_id from quitacao.Funcionario.
            quitacao = IdentificarFuncionarioResponsavel(quitacao);

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Efetivando quitação");

            // EfetivarQuitacaoDocumentosCliente already showed its own error message on failure.
            // Here the status banner is only hidden.
            bool sucesso = EfetivarQuitacaoDocumentosCliente(quitacao);
            if (!sucesso)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return false;
            }
            else
            {
                quitacao.EmAndamento = false;
                quitacao.Efetivada = true;

                //atribui troco para formas de pagamento
                if (!Util.IsNullOrEmpty(quitacao.Pagamentos))
                    FormaPagamento.AtribuirTrocoPorFormasPagamento(quitacao.Pagamentos.ToList(), quitacao.ValorTotal);

                // ValorHaverGerado is copied from the generated credit only when it has a positive
                // value. A refund credit and a surplus credit are treated alike.
                if (quitacao.HaverGerado != null && quitacao.HaverGerado.Valor > 0)
                {
                    quitacao.ValorHaverGerado = quitacao.HaverGerado.Valor;
                }

                // The register record is saved before printing, so a later printer failure still
                // leaves a stored settlement, flagged through OcorreuErroImpressaoComprovante.
                Caixa.SalvarQuitacaoCaixa(quitacao);

                // Pending TEF transactions are confirmed only in console mode, and only when the
                // current transaction set is not empty.
                if (ComunicacaoECF.Console && PDV.ConjuntoTransacoesDTEF != null && !Util.IsNullOrEmpty(PDV.ConjuntoTransacoesDTEF.Transacoes))
                    TEF.ConfirmarConjuntoTransacoesDTEF(PDV.ConjuntoTransacoesDTEF, true);

                #region Imprimir Comprovante

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo comprovante de quitação");
                bool emitiuComprovanteRecebimentoNaoFiscalEspecifico = false;
                // A zero total prints nothing and creates no withdrawal. This happens when all
                // debts were covered by credits.
                if (quitacao.ValorTotal != 0)
                {
                    bool sucessoComando = false;

                    // A refund pays money out of the drawer, so it is printed as a withdrawal of
                    // the positive amount. For example, ValorTotal -30.00 prints a withdrawal of
                    // 30.00.
                    if (quitacao.Devolucao)//devolução
                    {
                        //gera sangria
                        sucessoComando = ComunicacaoECF.EmitirSangria(quitacao.ValorTotal * -1, false);
                    }
                    else
                    {
                        //emitir recebimento não fiscal
                        Melnorel.RenlaZa.ECF.RetornoECF retornoECF = ComunicacaoECF.ImprimirRecebimentoNaoFiscal(quitacao.ValorTotal, quitacao.Pagamentos.ToList(), IndiceTotalizadorNaoFiscalECFQuitacao, "RECEBIMENTO DE CLIENTE", out emitiuComprovanteRecebimentoNaoFiscalEspecifico);
                        sucessoComando = retornoECF.SucessoComando;
                    }

                    if (sucessoComando)
                    {
                        #region Atribuir COO E CONF

                        // The operation counter (COO) is taken from the last open printer document
                        // only when that document is a third-party cheque settlement with a
                        // positive counter. Otherwise the printer is queried, and a failed query
                        // leaves NumeroCOO unchanged.
                        if (quitacao.NumeroCOO <= 0)
                        {
                            if (Sistema.UltimoRegistroDocumentoECFAberto != null && Sistema.UltimoRegistroDocumentoECFAberto.ContadorOrdemOperacao > 0 && Sistema.UltimoRegistroDocumentoECFAberto.Tipo == TiposDocumentoECF.QuitacaoChequeTerceiros)
                                quitacao.NumeroCOO = Sistema.UltimoRegistroDocumentoECFAberto.ContadorOrdemOperacao;
                            else
                            {
                                int coo = 0;
                                if (ComunicacaoECF.ObterContadorOrdemOperacao(ref coo, false))
                                    quitacao.NumeroCOO = coo;
                            }
                        }

                        // The non-fiscal counter (CONF) follows the same rule as the COO above.
                        if (quitacao.NumeroCONF <= 0)
                        {
                            if (Sistema.UltimoRegistroDocumentoECFAberto != null && Sistema.UltimoRegistroDocumentoECFAberto.ContadorOperacaoNaoFiscal > 0 && Sistema.UltimoRegistroDocumentoECFAberto.Tipo == TiposDocumentoECF.QuitacaoChequeTerceiros)
                                quitacao.NumeroCONF = Sistema.UltimoRegistroDocumentoECFAberto.ContadorOperacaoNaoFiscal;
                            else
                            {
                                int conf = 0;
                                if (ComunicacaoECF.ObterContadorOperacaoNaoFiscal(ref conf, false))
                                    quitacao.NumeroCONF = conf;
                            }
                        }

                        quitacao.EmitiuComprovanteRecebimentoNaoFiscalEspecifico = emitiuComprovanteRecebimentoNaoFiscalEspecifico;

                        // The settlement is saved again, now with the printer counters and the
                        // receipt flag.
                        DAO.Salvar(quitacao);
                        #endregion

                        // Refunds skip the automatic cash withdrawal, because money only came in
                        // on a regular settlement.
                        if (!quitacao.Devolucao)
                        {
                            #region Gerar Sangria
                            //SANGRIAS: valor em dinheiro recebido na quitação, em caso de quitação de documento tem que gerar sangria
                            int idContaCorrenteSangriasDinheiro = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PF.Perfil217_ContaCorrenteSangriasAutomaticasQuitDinheiro));
                            // A profile value of 0 or less disables the automatic withdrawal of
                            // the cash received.
                            if (idContaCorrenteSangriasDinheiro > 0)
                            {
                                // Only the net cash part counts, taking the change items into
                                // account. Nothing is withdrawn when it is not positive.
                                double valorDinheiro = PDV.ObterValorRecebidoDinheiroLiquido(quitacao.Pagamentos, quitacao.ItensTroco);
                                if (valorDinheiro > 0)
                                {
                                    string mensagemErro = string.Empty;

                                    Data.ContaCorrente contaCorrenteSangriaDinheiro = ContaCorrente.RecuperarPorId(idContaCorrenteSangriasDinheiro);
                                    if (contaCorrenteSangriaDinheiro == null)
                                        mensagemErro = string.Format("Não foi encontrada a conta corrente com código {0}, configurada nos parâmetros do sistema", idContaCorrenteSangriasDinheiro);
                                    else
                                    {
                                        // The withdrawal type is fixed to id 1. If it is missing,
                                        // or the configured account is missing, an error text is
                                        // built and shown below in place of a withdrawal.
                                        TipoRetirada tipoRetiradaDinheiro = Caixa.RecuperarTipoRetiradaPorId(1);
                                        if (tipoRetiradaDinheiro == null)
                                            mensagemErro = "Não foi encontrado o tipo de retirada referente às sangrias em Dinheiro";
                                        else
                                        {
                                            Sangria sangriaDinheiro = new Sangria();
                                            sangriaDinheiro.Caixa = Sistema.UltimoCaixa;
                                            sangriaDinheiro.ContaCorrente = contaCorrenteSangriaDinheiro;
                                            sangriaDinheiro.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
                                            sangriaDinheiro.DataHoraCPU = DateTime.Now;
                                            sangriaDinheiro.Funcionario = Sistema.UltimoCaixa.ResponsavelAtual;
                                            sangriaDinheiro.Observacao = Util.SubstringEx(quitacao.Observacao, 100);
                                            sangriaDinheiro.Valor = valorDinheiro;
                                            sangriaDinheiro.TipoRetirada = tipoRetiradaDinheiro;
                                            // The withdrawal keeps the back-office receipt id of
                                            // this settlement, which
                                            // EfetivarQuitacaoDocumentosCliente set.
                                            sangriaDinheiro.IdReciboQuitacaoOrigem = quitacao.IdRecibo;
                                            // The withdrawal is printed before it is recorded in
                                            // the register movements.
                                            ComunicacaoECF.ImprimirSangria(sangriaDinheiro.Valor);

                                            Caixa.SalvarMovimentoCaixa(sangriaDinheiro, false);
                                        }
                                    }

                                    if (!Util.IsNullOrTrimEmpty(mensagemErro))
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gerar a sangria referente ao valor recebido em dinheiro\r\n\r\nMotivo: " + mensagemErro, TiposMensagem.ErroInterno);

                                }
                            }
                            #endregion
                        }
                    }
                    else
                    {
                        // A printer failure still counts as a successful settlement. The flag
                        // makes ImprimirRelatoriosQuitacao skip the management reports.
                        quitacao.OcorreuErroImpressaoComprovante = true;
                    }
                }
                #endregion

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                return true;
            }
        }

        /// <summary>
        /// Prints the management reports for a finalized settlement and, when profile 128 is "s",
        /// the statement of settled notes. The statement does not depend on whether the voucher
        /// printed.
        /// </summary>
        internal static void ImprimirRelatoriosQuitacao(Data.Quitacao quitacao)
        {
            if (!quitacao.OcorreuErroImpressaoComprovante)
            {
                bool indicadorExibindoStatus = false;

                //Imprimir relatório gerencial quitação
                int qtdeComprovantes = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PF.Perfil127_QtdeComprovantesQuitacao));
                for (int i = 0; i < qtdeComprovantes; i++)
                {
                    // The status banner is shown once, before the first copy of either report, and
                    // hidden once at the end only if it was shown.
                    if (!indicadorExibindoStatus)
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo comprovante de quitação");
                        indicadorExibindoStatus = true;
                    }

                    Caixa.ImprimirRelatorioGerencialQuitacao(quitacao);
                }

                // Copies of the credit voucher come from profile 129 and are printed only when
                // this settlement generated a credit.
                if (quitacao.HaverGerado != null)
                {
                    int qtdeHaver = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PF.Perfil129_QtdeComprovantesHaver));
                    for (int i = 0; i < qtdeHaver; i++)
                    {
                        if (!indicadorExibindoStatus)
                        {
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo comprovante de quitação");
                            indicadorExibindoStatus = true;
                        }

                        Caixa.ImprimirRelatorioGerencialHaverAdiantamento(quitacao.HaverGerado, true);
                    }
                }

                if (indicadorExibindoStatus)
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }

            string imprimirExtratoNotasQuitadas = LeituraPerfis.LerValorPerfilGenerico(PF.Perfil128_ImprimirExtratoNotasQuitadas);

            if (imprimirExtratoNotasQuitadas == "s")
            {
                //Verifica algum registro de nota a prazo na lista
                if (quitacao.DocumentosQuitacao.Any(d => d.Documento != "CHQ" && d.Documento != "HAV"))
                {
                    try
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarRelatorioNotasPrazoQuitadas(quitacao);
                    }
                    catch (Exception e)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível emitir o extrato de notas quitadas.\r\n\r\nDetalhes: " + Util.GetExceptionDetails(e), TiposMensagem.ErroInterno);
                    }
                }
            }
        }

        /// <summary>
        /// Tells the amount dialog whether the operator may change the amount. It returns false
        /// only when both surplus and shortfall handling are off, meaning 380 and 381 are "n" and
        /// 124 and 125 are "0".
        /// </summary>
        private static bool permitirInformarValorPagar()
        {
            string perfilGerarHaverCalculadoMaiorInformado = LeituraPerfis.LerValorPerfilGenerico(PF.Parametro380_DescontoQuitacaoFuncConv);
            string percentualDescontoMaximo = LeituraPerfis.LerValorPerfilGenerico(PF.Parametro124_DescontoMaximoQuitacaoPercentual);

            string perfilGerarHaverCalculadoMenorInformado = LeituraPerfis.LerValorPerfilGenerico(PF.Parametro381_DescontoQuitacaoFuncConv);
            string percentualDescontoMaximoValor = LeituraPerfis.LerValorPerfilGenerico(PF.Parametro125_DescontoMaximoQuitacaoValor);


            if ((perfilGerarHaverCalculadoMaiorInformado == "n") && (percentualDescontoMaximo == "0")
                && (perfilGerarHaverCalculadoMenorInformado == "n") && (percentualDescontoMaximoValor == "0"))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Ceiling on a generated credit or interest. For example, a surplus of 30,000.01 is
        /// rejected with a message naming tipoQuitacao, while 30,000.00 passes.
        /// </summary>
        private static bool validarValorInformado(decimal valor, string tipoQuitacao)
        {
            if (valor > 30000)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O valor do {0} não pode ultrapassar R$ 30000,00", tipoQuitacao));
                return false;
            }

            return true;
        }
        /// <summary>
        /// Settles cheques that were handed out as change by another operation and returns the
        /// settlement, or null on failure. The first non-null origin argument, in the order sale,
        /// receipt, settlement, payment-form exchange, advance, supplies the employee and the
        /// observation text.
        /// </summary>
        public static Data.Quitacao EfetivarQuitacaoChequesUsadosComoTroco(List<DocumentoQuitacaoPostoFacil> chequesUsadosTroco, Data.Venda venda, Data.Receita receita, Data.Quitacao quitacao, Data.TrocaFormasPagamento trocaFormasPgto, Data.HaverAdiantamento adiantamento)
        {
            string origemTroco = string.Empty;
            int idOrigemTroco = 0;
            string observacaoChequesTroco = string.Empty;
            // The observation text is built only when own issued cheques (CHQ_EMIT) are among the
            // documents, because only CHEQUE_EMITIDO updates use it.
            bool temChequeDevolvido = chequesUsadosTroco.Any(c => c.Documento == "CHQ_EMIT");

            Data.Funcionario atendente = null;

            if (venda != null)
            {
                origemTroco = "VENDA";
                idOrigemTroco = venda.Id;
                atendente = Venda.ObterAtendenteReferentePrimeiroItemVenda(venda);
                if (temChequeDevolvido)
                    observacaoChequesTroco = Pagamento.ObterTextoObservacaoChequeTroco(venda, null, null, null, null);
            }
            else if (receita != null)
            {
                origemTroco = "RECEITA";
                idOrigemTroco = receita.Id;
                atendente = receita.Funcionario;
                if (temChequeDevolvido)
                    observacaoChequesTroco = Pagamento.ObterTextoObservacaoChequeTroco(null, receita, null, null, null);
            }
            else if (quitacao != null)
            {
                origemTroco = "QUITAÇÃO";
                idOrigemTroco = quitacao.Id;
                atendente = quitacao.Funcionario;
                if (temChequeDevolvido)
                    observacaoChequesTroco = Pagamento.ObterTextoObservacaoChequeTroco(null, null, quitacao, null, null);
            }
            else if (trocaFormasPgto != null)
            {
                origemTroco = "TROCA DE FORMAS DE PAGAMENTO";
                idOrigemTroco = trocaFormasPgto.Id;
                atendente = trocaFormasPgto.Funcionario;
                if (temChequeDevolvido)
                    observacaoChequesTroco = Pagamento.ObterTextoObservacaoChequeTroco(null, null, null, trocaFormasPgto, null);
            }
            else if (adiantamento != null)
            {
                origemTroco = "ADIANTAMENTO/VALE";
                idOrigemTroco = adiantamento.Id;
                atendente = adiantamento.Funcionario;
                if (temChequeDevolvido)
                    observacaoChequesTroco = Pagamento.ObterTextoObservacaoChequeTroco(null, null, null, null, adiantamento);
            }

            // This persisted flag stays "1" while the back-office posting runs. If the process
            // stops before it is reset, VerificarQuitacaoChequesPendente finds "1" at the next
            // check and warns.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ExisteChequeUsadoComoTrocoNaUltimaOperacao, "1");

            var quitacaoChequeTroco = new Data.Quitacao();
            quitacaoChequeTroco.Caixa = Sistema.UltimoCaixa;
            quitacaoChequeTroco.DocumentosQuitacao = chequesUsadosTroco;
            quitacaoChequeTroco.Funcionario = atendente;
            // The total is the cheque sum rounded to two decimals. For example, 50.005 plus 49.994
            // gives 99.999, which rounds to 100.00.
            quitacaoChequeTroco.ValorTotal = (double)Math.Round(quitacaoChequeTroco.DocumentosQuitacao.Sum(c => c.ValorTotal), 2);

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Efetivando quitação dos cheques");

            // Goes straight to the back-office posting: no employee prompt, no register save and
            // no printing as in FinalizarQuitacao.
            bool sucesso = EfetivarQuitacaoDocumentosCliente(quitacaoChequeTroco, observacaoChequesTroco);

            // The flag is cleared whether or not the posting worked. A failure is reported right
            // below instead.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ExisteChequeUsadoComoTrocoNaUltimaOperacao, "0");

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (!sucesso)
            {
                // The log names the origin and, when known, its id. For example, it reads "(VENDA
                // ID = 15)".
                Util.GerarLog(TiposLog.ErroInterno, "Houve um erro na quitação dos cheques que seriam usados como troco nesta operação (" + origemTroco + (idOrigemTroco > 0 ? " ID = " + idOrigemTroco : string.Empty) + ")");

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("ATENÇÃO! Não foi possível efetivar a quitação do(s) cheque(s) selecionado(s).\r\n\r\nSerá necessário fazer a quitação manualmente no PFWin!", TiposMensagem.Advertencia);
                return null;
            }

            return quitacaoChequeTroco;
        }           

        /// <summary>
        /// Prints one management report for a third-party cheque settlement. Copy count profiles
        /// are not read here.
        /// </summary>
        public static void ImprimirComprovantesQuitacaoChequesTerceiros(Data.Quitacao quitacao)
        {
            #region Imprimir Relatório Gerencial De Quitação             

            Caixa.ImprimirRelatorioGerencialQuitacao(quitacao);

            #endregion
        }

        #endregion

        #region Metodo Estático Privado

        /// <summary>
        /// Convenience overload with no observation for own cheques.
        /// </summary>
        public static bool EfetivarQuitacaoDocumentosCliente(Data.Quitacao quitacao)
        {
            return EfetivarQuitacaoDocumentosCliente(quitacao, null);
        }
        /// <summary>
        /// Posts a settlement to the back office in two steps. First, one batch of queries reserves
        /// receipt ids and reads parameters. Then one transactional call runs all inserts and
        /// updates. Returns false after logging and telling the operator if any exception is raised
        /// in either step.
        /// </summary>
        public static bool EfetivarQuitacaoDocumentosCliente(Data.Quitacao quitacao, string obsChequesTroco)
        {
            try
            {
                int geradorReciboPagamento = 0, geradorReciboPagamentoCheque = 0, idDespesaQuitacaoReceitaJuros = 0, idDespesaQuitacaoDespesaDesconto = 0, idDespesaQuitacaoReceitaAcrescimo = 0;
                int geradorExtrato = 0;

                #region Analisar Lista Com Docs Quitados

                bool contemChequeProprio, contemChequeTerceiro, contemDocumentoDiferenteChequeDevolvido, contemChequeDevolvido, contemExtrato;
                DateTime dataVencimentoExtratoMaisAntigo;

                // The kind of documents present decides which queries, receipts and updates are
                // produced further down.
                analisarListaDocumentosQuitados(quitacao.DocumentosQuitacao, out contemChequeDevolvido, out contemChequeTerceiro, out contemDocumentoDiferenteChequeDevolvido, out contemChequeProprio, out contemExtrato, out dataVencimentoExtratoMaisAntigo);

                // A new statement is created only for a debit on a settlement that includes at
                // least one statement (EXT).
                bool gerarExtrato = contemExtrato && quitacao.AdiantamentoGerado != null;

                #endregion

                #region Montar Comando Sql

                // Each query is added only when needed, and its position in the batch is recorded.
                // The result tables are then read by that position. For example, notes plus a
                // bounced cheque plus an extrato debit give positions 0, 1, 2 and 3 for payment
                // receipt, cheque receipt, parameters and statement.
                int indexGeradorReciboPagamento = -1, indexGeradorReciboPagamentoCheque = -1, indexDadosIdEmpresaContaCorrenteJuros = -1, indexGeradorExtrato = -1, indexParametrosObsChequesTroco = -1;
                int indexContador = -1;
                string comandoSql = string.Empty;
                if (contemDocumentoDiferenteChequeDevolvido)
                {
                    if (!Util.IsNullOrTrimEmpty(comandoSql))
                        comandoSql = comandoSql + PDV.ComunicacaoRetaguarda.SeparadorComandos + "\r\n";
                    // Reserves the next payment receipt id for notes, credits and any other
                    // non-cheque document.
                    comandoSql += "SELECT * FROM sp_gen_recibo_pagamento_id";

                    indexContador++;
                    indexGeradorReciboPagamento = indexContador;
                }

                if (contemChequeDevolvido || contemChequeTerceiro)
                {
                    if (!Util.IsNullOrTrimEmpty(comandoSql))
                        comandoSql = comandoSql + PDV.ComunicacaoRetaguarda.SeparadorComandos + "\r\n";
                    // Reserves a cheque receipt id for bounced (CHQ) or third-party (CHQ_PAV)
                    // cheques. Own cheques (CHQ_EMIT) do not need one.
                    comandoSql += "SELECT * FROM sp_gen_recibo_pag_cheque_id";

                    indexContador++;
                    indexGeradorReciboPagamentoCheque = indexContador;
                }

                if (contemDocumentoDiferenteChequeDevolvido || contemChequeDevolvido)
                {
                    // Always ends as "27,26,36", so the parameter query uses IN.
                    string ids = string.Empty;
                    if (ids.Length > 0)
                        ids += ",";
                    ids += "27";
                    if (ids.Length > 0)
                        ids += ",";
                    ids += "26";
                    if (ids.Length > 0)
                        ids += ",";
                    ids += "36";

                    if (!Util.IsNullOrTrimEmpty(comandoSql))
                        comandoSql = comandoSql + PDV.ComunicacaoRetaguarda.SeparadorComandos + "\r\n";
                    // Reads the three parameter rows whose values are used below as the revenue or
                    // expense account ids for interest, discount and surcharge.
                    comandoSql = comandoSql + "SELECT perfil_rede_id,valor FROM perfil_rede WHERE perfil_rede_id" + (ids.Contains(',') ? " IN (" + ids + ")" : "=" + ids);

                    indexContador++;
                    indexDadosIdEmpresaContaCorrenteJuros = indexContador;
                }

                // The column length is queried only while the cache is empty, and only when own
                // cheques carry an observation that would need trimming.
                if (contemChequeProprio && tamanhoCampoObsChequeTrocoPFWin == 0 && !Util.IsNullOrTrimEmpty(obsChequesTroco))
                {
                    if (!Util.IsNullOrTrimEmpty(comandoSql))
                        comandoSql = comandoSql + PDV.ComunicacaoRetaguarda.SeparadorComandos + "\r\n";
                    // Firebird system tables give the declared character length of
                    // CHEQUE_EMITIDO.OBSERVACAO.
                    comandoSql += "SELECT f.RDB$CHARACTER_LENGTH FROM RDB$RELATION_FIELDS r LEFT " +
                                  "JOIN RDB$FIELDS f ON r.RDB$FIELD_SOURCE = f.RDB$FIELD_NAME " +
                                  "WHERE r.RDB$RELATION_NAME='CHEQUE_EMITIDO' AND r.RDB$FIELD_NAME = 'OBSERVACAO'";

                    indexContador++;
                    indexParametrosObsChequesTroco = indexContador;
                }

                if (gerarExtrato)
                {
                    if (!Util.IsNullOrTrimEmpty(comandoSql))
                        comandoSql = comandoSql + PDV.ComunicacaoRetaguarda.SeparadorComandos + "\r\n";
                    comandoSql += "SELECT * FROM sp_gen_extrato_id";

                    indexContador++;
                    indexGeradorExtrato = indexContador;
                }

                DataSet dadosGerais = null;
                // With no document kinds that need queries, dadosGerais stays null and none of the
                // readers below run.
                if (!Util.IsNullOrTrimEmpty(comandoSql))
                    dadosGerais = PDV.ComunicacaoRetaguarda.ObterDados(comandoSql);

                if (contemDocumentoDiferenteChequeDevolvido)
                {
                    // Each generated id is read from the table at its recorded batch position.
                    geradorReciboPagamento = SQLUtil.TratarRetornoProximoIdTabela(dadosGerais, indexGeradorReciboPagamento, "RECIBO_PAGAMENTO");
                    quitacao.IdRecibo = geradorReciboPagamento;
                    quitacao.QuitacaoCheques = false;
                }
                // When both notes and cheques are present, this second assignment wins. IdRecibo
                // then holds the cheque receipt id and QuitacaoCheques is true, while the note
                // updates still use geradorReciboPagamento.
                if (contemChequeDevolvido || contemChequeTerceiro)
                {
                    geradorReciboPagamentoCheque = SQLUtil.TratarRetornoProximoIdTabela(dadosGerais, indexGeradorReciboPagamentoCheque, "RECIBO_PAG_CHEQUE");
                    quitacao.IdRecibo = geradorReciboPagamentoCheque;
                    quitacao.QuitacaoCheques = true;
                }

                idDespesaQuitacaoReceitaJuros = 0;
                idDespesaQuitacaoDespesaDesconto = 0;
                idDespesaQuitacaoReceitaAcrescimo = 0;
                // Missing rows leave the account ids at 0, which later just leaves out the
                // matching account columns from the receipt insert.
                if (indexDadosIdEmpresaContaCorrenteJuros >= 0)
                {
                    if (!Util.IsEmpty(dadosGerais) && !Util.IsNullOrEmpty(dadosGerais.Tables) && dadosGerais.Tables.Count >= indexDadosIdEmpresaContaCorrenteJuros + 1 && !Util.IsEmpty(dadosGerais.Tables[indexDadosIdEmpresaContaCorrenteJuros]) && !Util.IsNullOrEmpty(dadosGerais.Tables[indexDadosIdEmpresaContaCorrenteJuros].Rows))
                    {
                        foreach (DataRow row in dadosGerais.Tables[indexDadosIdEmpresaContaCorrenteJuros].Rows)
                        {
                            // Parameter 27 supplies the interest revenue id, 26 the discount
                            // expense id and 36 the surcharge revenue id, each parsed from the
                            // text value.
                            switch (row.Field<int>(0))
                            {
                                case 27:
                                    idDespesaQuitacaoReceitaJuros = Util.ToInt32(row.Field<string>(1));
                                    break;
                                case 26:
                                    idDespesaQuitacaoDespesaDesconto = Util.ToInt32(row.Field<string>(1));
                                    break;
                                case 36:
                                    idDespesaQuitacaoReceitaAcrescimo = Util.ToInt32(row.Field<string>(1));
                                    break;
                            }
                        }
                    }
                }
                
                // A null length from the catalog is stored as 0, so the catalog is queried again
                // next time.
                if (indexParametrosObsChequesTroco >= 0)
                    tamanhoCampoObsChequeTrocoPFWin = (int)(dadosGerais.Tables[indexParametrosObsChequesTroco].Rows[0].Field<short?>(0) ?? 0);

                if (gerarExtrato)
                {
                    geradorExtrato = SQLUtil.TratarRetornoProximoIdTabela(dadosGerais, indexGeradorExtrato, "EXTRATO");
                }

                #endregion

                #region Montar Comandos Sql de Insert de Dados no Firebird de Quitação

                List<CampoInstrucaoSQL> listaCamposPreenchidos = new List<CampoInstrucaoSQL>();
                List<string> listaComandosSql = new List<string>();

                // Sorting by type places documents of the same type next to each other. Each run
                // can then be closed by one UPDATE with ORed conditions.
                List<DocumentoQuitacaoPostoFacil> documentosQuitados = ordenarDocumentosPorTipo(quitacao.DocumentosQuitacao);

                int qtdeNotas = 0;
                decimal valorNotas = 0;

                int qtdeHaver = 0;
                decimal valorHaver = 0;

                int qtdeCheques = 0;
                decimal valorCheques = 0;

                int qtdeChequePreAvista = 0;
                decimal valorChequePreAvista = 0;

                string whereExtrato = string.Empty;

                DateTime dataMovimentoMaximaNota = DateTime.MinValue;

                List<DocumentoQuitacaoPostoFacil> chequesEmitidos = new List<DocumentoQuitacaoPostoFacil>();
                
                // For example, documents ordered EXT, NF, NF, REQ produce three updates: EXTRATO
                // with one condition, NF_MODELO1 with two, and REQUISICAO with one.
                for (int i = 0; i < documentosQuitados.Count; i++)
                {
                    DocumentoQuitacaoPostoFacil documento = documentosQuitados[i];

                    string tabelaDocumentoQuitado = null;

                    #region Montar Where

                    // Each type maps to its back-office table. REQ and ECF share REQUISICAO, and
                    // HAV and VAL share HAVER_ADIANTAMENTO, but they have different type codes, so
                    // each keeps its own update.
                    switch (documento.Documento.Trim())
                    {
                        case "REQ":
                        case "ECF":
                            tabelaDocumentoQuitado = "REQUISICAO";
                            break;
                        case "NF":
                            tabelaDocumentoQuitado = "NF_MODELO1";
                            break;
                        case "EXT":
                            tabelaDocumentoQuitado = "EXTRATO";
                            break;
                        case "BLQ":
                            tabelaDocumentoQuitado = "BOLETO";
                            break;
                        case "FRE":
                            tabelaDocumentoQuitado = "CARTA_FRETE";
                            break;
                        case "CRD":
                            tabelaDocumentoQuitado = "PARCELA_CREDIARIO";
                            break;
                        case "HAV":
                        case "VAL":
                            tabelaDocumentoQuitado = "HAVER_ADIANTAMENTO";
                            break;
                        // Own cheques are not linked to a receipt. They are collected here and
                        // updated one by one after the loop.
                        case "CHQ_EMIT":
                            chequesEmitidos.Add(documento);
                            continue;
                        case "CHQ":
                            tabelaDocumentoQuitado = "CHEQUE_SEMFUNDO";
                            break;
                        case "CHQ_PAV":
                            tabelaDocumentoQuitado = "CHEQUE_PRE_AVISTA";
                            break;
                        // Unknown types are skipped. They add no counts and no update.
                        default:
                            continue;
                    }

                    // Counters for the receipt rows: credits, bounced cheques and third-party
                    // cheques are tallied apart. Everything else, VAL included, counts as a note,
                    // and the rounded running sums keep two decimals.
                    if (documento.Documento == "HAV")
                    {
                        qtdeHaver++;
                        valorHaver = Math.Round(valorHaver + documento.ValorTotal, 2);
                    }
                    else if (documento.Documento == "CHQ")
                    {
                        qtdeCheques++;
                        valorCheques = Math.Round(valorCheques + documento.ValorTotal, 2);
                    }
                    else if (documento.Documento == "CHQ_PAV")
                    {
                        qtdeChequePreAvista++;
                        valorChequePreAvista = Math.Round(valorChequePreAvista + documento.ValorTotal, 2);
                    }
                    else
                    {
                        qtdeNotas++;
                        valorNotas = Math.Round(valorNotas + documento.ValorTotal, 2);

                        // The latest note date becomes the movement date of a generated debit.
                        if (documento.DataMovimento > dataMovimentoMaximaNota)
                            dataMovimentoMaximaNota = documento.DataMovimento;
                    }

                    if (!Util.IsNullOrTrimEmpty(whereExtrato))
                        whereExtrato += " OR ";

                    #region Atualizacao Nota

                    // Credit installments need the parent requisition id plus the installment id.
                    // Every other table is keyed by company and its own id column.
                    if (tabelaDocumentoQuitado == "PARCELA_CREDIARIO")
                        whereExtrato += string.Format("\r\n(EMPRESA_ID={0} AND REQUISICAO_ID={1} AND PARCELA_CREDIARIO_ID={2})", documento.IdEmpresa, documento.IdDocumento, documento.IdDocumentoSecundario);
                    else
                        whereExtrato += string.Format("\r\n(EMPRESA_ID={0} AND {1}_ID={2})", documento.IdEmpresa, tabelaDocumentoQuitado, documento.IdDocumento);


                    #endregion

                    #endregion

                    #region Montar Comando Sql para Atualizar Notas Em Aberto

                    // A run closes at the last document, or when the next document has a different
                    // type code. The accumulated condition is then turned into one UPDATE and
                    // cleared for the next run.
                    if (i == documentosQuitados.Count - 1 || documentosQuitados[i + 1].Documento != documento.Documento)//se é o último doc selecionado da lista ou o próximo doc selecionado é de outro tipo, monta comando sql para atualizar as notas em aberto
                    {
                        listaCamposPreenchidos.Clear();
                        // Cheque tables are linked to the cheque receipt id. All other tables are
                        // linked to the payment receipt id.
                        if (tabelaDocumentoQuitado == "CHEQUE_SEMFUNDO" || tabelaDocumentoQuitado == "CHEQUE_PRE_AVISTA")
                        {
                            listaCamposPreenchidos.Add(new CampoInstrucaoSQL("EMPRESA_RECIBO_PAG_CHEQUE_ID", Sistema.Registro.IdEmpresa));
                            listaCamposPreenchidos.Add(new CampoInstrucaoSQL("RECIBO_PAG_CHEQUE_ID", geradorReciboPagamentoCheque));
                        }
                        else
                        {
                            listaCamposPreenchidos.Add(new CampoInstrucaoSQL("EMPRESA_RECIBO_PAGAMENTO_ID", Sistema.Registro.IdEmpresa));
                            listaCamposPreenchidos.Add(new CampoInstrucaoSQL("RECIBO_PAGAMENTO_ID", geradorReciboPagamento));
                        }

                        listaComandosSql.Add(SQLUtil.ObterComandoSQL(tabelaDocumentoQuitado, listaCamposPreenchidos, TiposComandoSQL.UPDATE, whereExtrato));

                        whereExtrato = string.Empty;
                    }

                    #endregion
                }
                

                // Each own cheque is marked as no longer pending, stamped with the register's
                // date, shift and PDV, and given its deposit date and a payee name cut to 40
                // characters.
                foreach (DocumentoQuitacaoPostoFacil chequeEmitido in chequesEmitidos)
                {
                    listaCamposPreenchidos.Clear();
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("SN_PENDENTE", "N"));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", Sistema.UltimoCaixa.DataMovimento));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("TURNO_ID", Sistema.UltimoCaixa.Turno));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("PDV_ID", Sistema.UltimoCaixa.NumeroPDV));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("DAT_DEPOSITO", chequeEmitido.DataDeposito, true, false));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("NOMINAL", Util.SubstringEx(chequeEmitido.NomeFavorecido, 40)));

                    if (LeituraPerfis.LerValorPerfilGenerico(PF.Perfil259_GravarIdentificacaoPosResolverProblemasDispenserAB) == "s")
                    {
                        // The employee is recorded only when profile 259 is "s", the column exists
                        // in the back-office table, and an employee with a positive id is set.
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("CHEQUE_EMITIDO", "FUNCIONARIO_ID") && quitacao.Funcionario != null && quitacao.Funcionario.Id > 0)
                            listaCamposPreenchidos.Add(new CampoInstrucaoSQL("FUNCIONARIO_ID", quitacao.Funcionario.Id));
                    }

                    if (!Util.IsNullOrTrimEmpty(obsChequesTroco))
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("OBSERVACAO", Util.SubstringEx(obsChequesTroco, tamanhoCampoObsChequeTrocoPFWin), true));

                    listaComandosSql.Add(SQLUtil.ObterComandoSQL("CHEQUE_EMITIDO", listaCamposPreenchidos, TiposComandoSQL.UPDATE, string.Format("EMPRESA_ID={0} AND CHEQUE_EMITIDO_ID={1}", chequeEmitido.IdEmpresa, chequeEmitido.IdDocumento)));
                }

                #region Montar Comando Sql Inserir Recibo de Pagamento

                string sqlReciboPagamento = null;
                // The payment receipt is inserted only when non-cheque documents were settled,
                // which is also the only case with a payment receipt id.
                if (contemDocumentoDiferenteChequeDevolvido)
                {
                    listaCamposPreenchidos.Clear();
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("empresa_id", Sistema.Registro.IdEmpresa));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("recibo_pagamento_id", geradorReciboPagamento));
                    // The client columns read quitacao.Cliente, which the option 1 path always
                    // sets.
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("empresa_pessoa_id", Sistema.Registro.ObterIdEmpresaClientes()));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("pessoa_id", quitacao.Cliente.Id));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("dat_movimento", quitacao.Caixa.DataMovimento, true, false));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("forma_quitacao", 0));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("turno_id", quitacao.Caixa.Turno));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("pdv_id", quitacao.Caixa.NumeroPDV));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("tipo_quitacao", "REQ"));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("usuario", Util.SubstringEx(Sistema.UsuarioAtual.Login, 15)));

                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("qtd_nota_selec", qtdeNotas));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("val_nota_selec", valorNotas));

                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("qtd_haver_selec", qtdeHaver));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("val_haver_selec", valorHaver));

                    if (quitacao.HaverGerado != null && quitacao.HaverGerado.Valor > 0)
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("val_haver_gerado", quitacao.HaverGerado.Valor));
                    if (quitacao.AdiantamentoGerado != null && quitacao.AdiantamentoGerado.Valor > 0)
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("val_debito_gerado", quitacao.AdiantamentoGerado.Valor));
                    if (quitacao.Funcionario != null && quitacao.Funcionario.Id > 0)
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("funcionario_id", quitacao.Funcionario.Id));

                    double valorJuros = 0, valorDesconto = 0, valorAcrescimo = 0, valorTarifa = 0;
                    // Interest, discount, surcharge and fee are summed from positive document
                    // values. Interest and discount then get the amounts generated in the dialog
                    // added on top.
                    foreach (DocumentoQuitacaoPostoFacil quitado in quitacao.DocumentosQuitacao)
                    {
                        if (quitado.ValorJuros > 0)
                            valorJuros += Convert.ToDouble(quitado.ValorJuros);
                        if (quitado.Desconto > 0)
                            valorDesconto += Convert.ToDouble(quitado.Desconto);
                        if (quitado.Acrescimo > 0)
                            valorAcrescimo += Convert.ToDouble(quitado.Acrescimo);
                        if (quitado.Tarifa > 0)
                            valorTarifa += Convert.ToDouble(quitado.Tarifa);
                    }
                    // For example, document interest of 5.00 plus 20.00 taken as interest gives
                    // val_juros 25.00 and, when configured, the interest revenue id.
                    if (quitacao.JurosGerado > 0)
                        valorJuros += quitacao.JurosGerado;
                    if (valorJuros > 0)
                    {
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("val_juros", valorJuros));

                        if (idDespesaQuitacaoReceitaJuros > 0)
                            listaCamposPreenchidos.Add(new CampoInstrucaoSQL("receita_id", idDespesaQuitacaoReceitaJuros));
                    }

                    if (quitacao.DescontoGerado > 0)
                        valorDesconto += quitacao.DescontoGerado;
                    if (valorDesconto > 0)
                    {
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("val_desconto", valorDesconto));

                        if (idDespesaQuitacaoDespesaDesconto > 0)
                            listaCamposPreenchidos.Add(new CampoInstrucaoSQL("despesa_nivel3_id", idDespesaQuitacaoDespesaDesconto));
                    }

                    if (valorAcrescimo > 0)
                    {
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("val_acrescimo", valorAcrescimo));

                        if (idDespesaQuitacaoReceitaAcrescimo > 0)
                            listaCamposPreenchidos.Add(new CampoInstrucaoSQL("receita_acrescimo_id", idDespesaQuitacaoReceitaAcrescimo));
                    }

                    if (valorTarifa > 0)
                    {
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("val_tarifa", valorTarifa));
                    }

                    // val_pago is always the settlement total, so a refund is written as a
                    // negative amount.
                    if (quitacao.Devolucao)
                    {
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("val_pago", quitacao.ValorTotal));
                    }
                    else
                    {
                        double valorPago = quitacao.ValorTotal;
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("val_pago", valorPago));
                    } 

                    sqlReciboPagamento = SQLUtil.ObterComandoSQL("RECIBO_PAGAMENTO", listaCamposPreenchidos, TiposComandoSQL.INSERT);
                }

                #endregion

                #region Montar Comando Sql Inserir Recibo de Pagamento de Cheque
                string sqlReciboPagamentoCheque = null;
                if (contemChequeDevolvido || contemChequeTerceiro)
                {
                    listaCamposPreenchidos.Clear();
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("empresa_id", Sistema.Registro.IdEmpresa));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("recibo_pag_cheque_id", geradorReciboPagamentoCheque));                    
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("dat_movimento", quitacao.Caixa.DataMovimento, true, false));                 
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("turno_id", quitacao.Caixa.Turno));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("pdv_id", quitacao.Caixa.NumeroPDV));
                    // tipo_deposito is 3 when any bounced cheque is present and 2 otherwise.
                    if (contemChequeDevolvido)
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("tipo_deposito", 3));
                    else
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("tipo_deposito", 2));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("usuario", Util.SubstringEx(Sistema.UsuarioAtual.Login, 15)));

                    // With both bounced and third-party cheques, only the bounced cheque count and
                    // sum are written.
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("qtde", contemChequeDevolvido ? qtdeCheques : qtdeChequePreAvista));                    
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("val_bruto", contemChequeDevolvido ? valorCheques : valorChequePreAvista));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("val_deposito", contemChequeDevolvido ? valorCheques : valorChequePreAvista));

                    if (quitacao.Funcionario != null && quitacao.Funcionario.Id > 0)
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("funcionario_id", quitacao.Funcionario.Id));

                    sqlReciboPagamentoCheque = SQLUtil.ObterComandoSQL("RECIBO_PAG_CHEQUE", listaCamposPreenchidos, TiposComandoSQL.INSERT);
                } 
                #endregion

                #region Montar Comando Sql Inserir Haver Adiantamento e Extrato

                string sqlHaverAdiantamento = null, sqlExtrato = null;
                // A generated credit or debit is inserted only together with a payment receipt,
                // whose id it carries. A cheque-only settlement never inserts one.
                if ((quitacao.HaverGerado != null || quitacao.AdiantamentoGerado != null) && geradorReciboPagamento > 0)
                {
                    listaCamposPreenchidos.Clear();

                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("empresa_id", Sistema.Registro.IdEmpresa));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("empresa_pessoa_id", Sistema.Registro.ObterIdEmpresaClientes()));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("pessoa_id", quitacao.Cliente.Id));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("empresa_recibo_pagamento_id", Sistema.Registro.IdEmpresa));
                    listaCamposPreenchidos.Add(new CampoInstrucaoSQL("lancado_recibo_pag_id", geradorReciboPagamento));
                    if (quitacao.AdiantamentoGerado != null)
                    {
                        // A debit is dated at the latest settled note. With no note, it takes the
                        // register's movement date.
                        if (dataMovimentoMaximaNota > DateTime.MinValue)
                            listaCamposPreenchidos.Add(new CampoInstrucaoSQL("dat_movimento", dataMovimentoMaximaNota, true, false));
                        else
                            listaCamposPreenchidos.Add(new CampoInstrucaoSQL("dat_movimento", quitacao.Caixa.DataMovimento, true, false));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("turno_id", null));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("pdv_id", null));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("motorista", string.Format("DÉB.PAGTO {0:dd/MM/yyyy}", quitacao.Caixa.DataMovimento)));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("tipo_modalidade", "A"));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("prm_modalidade_prazo_id", 4));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("val_total", quitacao.AdiantamentoGerado.Valor));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("num_documento", "DEBITO", true));
                        // When a new statement was reserved, the debit is linked to it, so the
                        // statement row has to be inserted first.
                        if (geradorExtrato > 0)
                        {
                            listaCamposPreenchidos.Add(new CampoInstrucaoSQL("EMPRESA_EXTRATO_ID", Sistema.Registro.IdEmpresa));
                            listaCamposPreenchidos.Add(new CampoInstrucaoSQL("EXTRATO_ID", geradorExtrato));
                        }
                    }
                    else
                    {
                        // Without a debit, the generated credit is written dated and closed on the
                        // register's movement date.
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("turno_id", null));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("pdv_id", null));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("dat_movimento", quitacao.Caixa.DataMovimento, true, false));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("dat_fechamento", quitacao.Caixa.DataMovimento));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("motorista", string.Format("HAV.GER.  {0:dd/MM/yyyy}", quitacao.Caixa.DataMovimento)));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("tipo_modalidade", "H"));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("prm_modalidade_prazo_id", 6));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("val_total", quitacao.HaverGerado.Valor));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("num_documento", "C.VALE", true));
                    }

                    sqlHaverAdiantamento = SQLUtil.ObterComandoSQL("HAVER_ADIANTAMENTO", listaCamposPreenchidos, TiposComandoSQL.INSERT);

                    // The new statement groups the debit. Its due date is the earliest due date
                    // among the settled statements, or the register's movement date when none had
                    // one.
                    if (geradorExtrato > 0)
                    {
                        listaCamposPreenchidos.Clear();
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Sistema.Registro.IdEmpresa));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("EXTRATO_ID", geradorExtrato));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", Sistema.Registro.ObterIdEmpresaClientes()));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("PESSOA_ID", quitacao.Cliente.Id));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("DAT_EMISSAO", quitacao.Caixa.DataMovimento, true, false));

                        if (dataVencimentoExtratoMaisAntigo == DateTime.MinValue)
                            dataVencimentoExtratoMaisAntigo = quitacao.Caixa.DataMovimento;

                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("DAT_VENCIMENTO", dataVencimentoExtratoMaisAntigo, true, false));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("SN_GERADO", "N"));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("DOC", "VAL"));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("VAL_DESCONTO", 0));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("VAL_ACRESCIMO", 0));
                        listaCamposPreenchidos.Add(new CampoInstrucaoSQL("VAL_TOTAL", quitacao.AdiantamentoGerado.Valor));

                        sqlExtrato = SQLUtil.ObterComandoSQL("EXTRATO", listaCamposPreenchidos, TiposComandoSQL.INSERT);
                    }
                }
                #endregion              

                #endregion

                #region Executar Comandos sql Tranzacionados

                // Order of execution: statement, credit or debit, receipts, then the document
                // updates, so each inserted row comes before the rows that carry its id.
                List<string> listaComandosTranzacionados = new List<string>();
                if (sqlExtrato != null)
                    listaComandosTranzacionados.Add(sqlExtrato);
                if (sqlHaverAdiantamento != null)
                    listaComandosTranzacionados.Add(sqlHaverAdiantamento);
                if (sqlReciboPagamento != null)
                    listaComandosTranzacionados.Add(sqlReciboPagamento);
                if (sqlReciboPagamentoCheque != null)
                    listaComandosTranzacionados.Add(sqlReciboPagamentoCheque);
                listaComandosTranzacionados.AddRange(listaComandosSql);
                
                // All commands go to the back office in one call. Nothing is sent before this
                // point, so an earlier exception leaves the back office untouched apart from the
                // reserved ids.
                PDV.ComunicacaoRetaguarda.ExecutarComandosTransacionados(listaComandosTranzacionados);

                return true;

                #endregion
            }
            catch (Exception e)
            {
                string erro = Util.GetExceptionDetails(e);
                Util.GerarLog(TiposLog.ErroInterno, "ERRO na Quitação (1): " + erro);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível efetivar a quitação no servidor.\r\n\r\nVerifique a conexão e tente novamente.", TiposMensagem.ErroInterno);
                return false;
            }
        }

        /// <summary>
        /// Returns a new list ordered by type code. The caller's list keeps its order.
        /// </summary>
        private static List<DocumentoQuitacaoPostoFacil> ordenarDocumentosPorTipo(List<DocumentoQuitacaoPostoFacil> listaDocumentos)
        {
            listaDocumentos = listaDocumentos.OrderBy(d => d.Documento).ToList();
            return listaDocumentos;
        }

        private static void analisarListaDocumentosQuitados(List<DocumentoQuitacaoPostoFacil> documentosQuitados, out bool contemChequeDevolvido, out bool contemChequeTerceiro, out bool contemDocumentoDiferenteChequeDevolvido, out bool contemChequeProprio, out bool contemExtrato, out DateTime dataVencimentoExtratoMaisAntigo)
        {
            // Own cheques (CHQ_EMIT), bounced cheques (CHQ) and third-party cheques (CHQ_PAV) are
            // detected apart. Any other code counts as a non-cheque document.
            contemChequeProprio = documentosQuitados.Any(d => d.Documento == "CHQ_EMIT");
            contemChequeDevolvido = documentosQuitados.Any(d => d.Documento == "CHQ");
            contemChequeTerceiro = documentosQuitados.Any(d => d.Documento == "CHQ_PAV");

            contemDocumentoDiferenteChequeDevolvido = documentosQuitados.Any(d => d.Documento != "CHQ" && d.Documento != "CHQ_PAV" && d.Documento != "CHQ_EMIT");

            dataVencimentoExtratoMaisAntigo = DateTime.MinValue;
            contemExtrato = false;

            // The earliest due date among statements feeds the new statement's due date. A
            // statement without a due date would sort first and leave MinValue.
            DocumentoQuitacaoPostoFacil extratoMaisAntigo = documentosQuitados.Where(d => d.Documento == "EXT").OrderBy(d => d.DataVencimento).FirstOrDefault();
            if (extratoMaisAntigo != null)
            {
                contemExtrato = true;
                dataVencimentoExtratoMaisAntigo = extratoMaisAntigo.DataVencimento;
            }
        }

        #region Impressão

        /// <summary>
        /// Builds the statement of settled notes. It calls the back-office procedure for the
        /// receipt in quitacao.IdRecibo, groups the rows into notes and products, and adds the
        /// totals lines.
        /// </summary>
        public static ExtratoNotasPrazoQuitadas ObterDadosRequisicoes(Data.Quitacao quitacao)
        {
            ExtratoNotasPrazoQuitadas _ExtratoNotasPrazo = new ExtratoNotasPrazoQuitadas();

            decimal _DescontoConcedido = Convert.ToDecimal(quitacao.DescontoGerado), _AcrescimoCobrado = 0,
                            _Juros = Convert.ToDecimal(quitacao.JurosGerado), _HaverCliente = 0;

            // Adjustments start from the values generated in the dialog. Credits add their total,
            // kept positive in the documents, so the credit line shows when there are credits.
            foreach (DocumentoQuitacaoPostoFacil fin in quitacao.DocumentosQuitacao)
            {
                if (fin.Documento == "HAV")
                    _HaverCliente += fin.ValorTotal;
                else
                {
                    if (fin.Desconto > 0)
                        _DescontoConcedido = _DescontoConcedido + fin.Desconto;

                    if (fin.Acrescimo > 0)
                        _AcrescimoCobrado = _AcrescimoCobrado + fin.Acrescimo;

                    if (fin.ValorJuros > 0)
                        _Juros = _Juros + fin.ValorJuros;
                }
            }

            string sql = null;
            List<string> lista = new List<string>();
            // The procedure takes 12 arguments: company, the register's movement date twice,
            // client company, client id, three nulls, 'N' and three more nulls.
            lista.Add(Sistema.IdEmpresa.ToString());
            lista.Add("'" + Sistema.UltimoCaixa.DataMovimento.ToString("yyyy-MM-dd") + "'");
            lista.Add("'" + Sistema.UltimoCaixa.DataMovimento.ToString("yyyy-MM-dd") + "'");
            lista.Add(Sistema.Registro.ObterIdEmpresaClientes().ToString());
            lista.Add(quitacao.Cliente.Id.ToString());
            lista.Add("null");
            lista.Add("null");
            lista.Add("null");

            lista.Add("'N'");

            lista.Add("null");
            lista.Add("null");
            lista.Add("null");

            sql = string.Format("SELECT * FROM sp_extrato_nota_prazo_quitada({0}) WHERE RECIBO_PAGAMENTO_ID IN ({1}) " +
                                "AND NOTA_TIPO <> 2;", string.Join(",", lista), quitacao.IdRecibo.ToString());

            DataSet resultado = null;
            bool erroParametrosPFWin = false;

            try
            {
                resultado = PDV.ComunicacaoRetaguarda.ObterDados(sql);
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.ErroInterno, "ERRO na chamada da procedure do PFWin.\r\nChamada: " + sql + "\r\nErro: " + Util.GetExceptionDetails(e));
                erroParametrosPFWin = true;
            }

            // If the call fails, the procedure's current input count is read from the Firebird
            // catalog, the argument list is adjusted to it, and the call is tried once more.
            // Errors in either step are rethrown.
            if (erroParametrosPFWin)
            {
                Util.GerarLog(TiposLog.ErroInterno, "Vai verificar se o erro ocorreu devido à alteração na quantidade de parâmetros da procedure");

                int parametrosPFWin = 0;

                //Tenta descobrir quantos parâmetros a procedure do PFWin espera
                try
                {
                    resultado = PDV.ComunicacaoRetaguarda.ObterDados("select RDB$PROCEDURE_INPUTS from RDB$PROCEDURES where UPPER(rdb$Procedure_name) = 'SP_EXTRATO_NOTA_PRAZO_QUITADA'");
                    if (resultado != null && !Util.IsEmpty(resultado) && !Util.IsNullOrEmpty(resultado.Tables) && !Util.IsNullOrEmpty(resultado.Tables[0].Rows) && !Util.IsNullOrEmpty(resultado.Tables[0].Rows[0].ItemArray))
                    {
                        parametrosPFWin = resultado.Tables[0].Rows[0].Field<short?>(0) ?? 0;
                        Util.GerarLog(TiposLog.ErroInterno, "Qtd Parametros: " + parametrosPFWin);
                    }
                    if (parametrosPFWin <= 0)
                        throw new Exception("Falha na consulta da quantidade de parâmetros");
                }
                catch (Exception e)
                {
                    Util.GerarLog(TiposLog.ErroInterno, "ERRO na verificação do número de parâmetros da procedure do PFWin: " + Util.GetExceptionDetails(e));
                    throw e;
                }

                // For example, with 14 inputs two "null" arguments are appended, and with 10
                // inputs only the first ten are kept.
                if (lista.Count > parametrosPFWin)
                    lista = lista.GetRange(0, parametrosPFWin);
                else if (lista.Count < parametrosPFWin)
                {
                    int diferenca = parametrosPFWin - lista.Count;
                    for (int i = 1; i <= diferenca; i++)
                        lista.Add("null");
                }

                Util.GerarLog(TiposLog.ErroInterno, "Nova tentativa de chamada da procedure, agora com " + parametrosPFWin + " parâmetros");

                //Remonta sql
                sql = string.Format("SELECT * FROM sp_extrato_nota_prazo_quitada({0}) WHERE RECIBO_PAGAMENTO_ID IN ({1}) " +
                                "AND NOTA_TIPO <> 2;", string.Join(",", lista), quitacao.IdRecibo.ToString());

                //Tenta chamar a procedure novamente
                try
                {
                    resultado = PDV.ComunicacaoRetaguarda.ObterDados(sql);
                }
                catch (Exception e)
                {
                    Util.GerarLog(TiposLog.ErroInterno, "ERRO na chamada da procedure do PFWin.\r\nChamada: " + sql + "\r\nErro: " + Util.GetExceptionDetails(e));
                    throw e;
                }
            }

            Dictionary<string, ProdutoNotaPrazoQuitada> produtosSumarizados = new Dictionary<string, ProdutoNotaPrazoQuitada>();
            int idNota = 0;

            foreach (DataTable t in resultado.Tables)
            {
                foreach (DataRow r in t.Rows)
                {
                    // Rows are grouped into notes by change: a new note starts when NOTA_ID or
                    // NOTA_TIPO differs from the previous row. A note that shows up again later
                    // becomes a second entry.
                    if (_ExtratoNotasPrazo.NotasPrazoQuitacao.Count != 0)
                    {
                        if (!(_ExtratoNotasPrazo.NotasPrazoQuitacao[_ExtratoNotasPrazo.NotasPrazoQuitacao.Count - 1].Nota_ID == int.Parse(r["NOTA_ID"].ToString())))
                        { _ExtratoNotasPrazo.NotasPrazoQuitacao.Add(obterNotaPrazo(r, _ExtratoNotasPrazo.NotasPrazoQuitacao.Count + 1)); }
                        else
                        {
                            if (!(_ExtratoNotasPrazo.NotasPrazoQuitacao[_ExtratoNotasPrazo.NotasPrazoQuitacao.Count - 1].TipoNota == int.Parse(r["NOTA_TIPO"].ToString())))
                                _ExtratoNotasPrazo.NotasPrazoQuitacao.Add(obterNotaPrazo(r, _ExtratoNotasPrazo.NotasPrazoQuitacao.Count + 1));
                        }
                    }
                    else if (_ExtratoNotasPrazo.NotasPrazoQuitacao.Count == 0)
                        _ExtratoNotasPrazo.NotasPrazoQuitacao.Add(obterNotaPrazo(r, 1));

                    // Each row is a product of the current note, linked by the note's position
                    // number (Id), not by its back-office NOTA_ID.
                    ProdutoNotaPrazoQuitada produtoNota = obterProdutoNotaPrazo(r, _ExtratoNotasPrazo.NotasPrazoQuitacao.Count);
                    _ExtratoNotasPrazo.ProdutosRequisicoesQuitacao.Add(produtoNota);

                    string desc = r["NIVEL1_DESCRICAO"].ToString();
                    if (Util.IsNullOrTrimEmpty(desc))
                        desc = "DESCONHECIDO";

                    // Products are also totalled by group description, with a blank description
                    // falling under "DESCONHECIDO". Each new group gets the next sequential id.
                    if (!produtosSumarizados.ContainsKey(desc))
                    {
                        ProdutoNotaPrazoQuitada nota = new ProdutoNotaPrazoQuitada();
                        nota.IdNota = ++idNota;
                        nota.Descricao = desc;
                        produtosSumarizados.Add(desc, nota);
                    }

                    produtosSumarizados[desc].Qtde += produtoNota.Qtde;
                    produtosSumarizados[desc].Valor += produtoNota.Valor;
                }
            }

            // Each note's total becomes the sum of its products, matched by position Id.
            _ExtratoNotasPrazo.NotasPrazoQuitacao.ForEach(n => n.ValorTotal += _ExtratoNotasPrazo.ProdutosRequisicoesQuitacao.Where(p => p.IdNota == n.Id).Sum(p => p.Valor));
            _ExtratoNotasPrazo.ProdutosSumarizadosQuitacao = produtosSumarizados.Values.ToList();

            _ExtratoNotasPrazo.TotalProdutosServicos += _ExtratoNotasPrazo.ProdutosRequisicoesQuitacao.Sum(p => p.Valor);
            _ExtratoNotasPrazo.QtdeProdutosServicos += _ExtratoNotasPrazo.ProdutosRequisicoesQuitacao.Sum(p => p.Qtde);

            _ExtratoNotasPrazo.TotalExtrato = _ExtratoNotasPrazo.TotalProdutosServicos;

            _ExtratoNotasPrazo.NumeroRecibo = quitacao.IdRecibo;
            _ExtratoNotasPrazo.CodigoCliente = quitacao.Cliente.Codigo;
            _ExtratoNotasPrazo.NomeCliente = quitacao.Cliente.Nome;
            _ExtratoNotasPrazo.DataPagamento = quitacao.DataHoraCPU;
            _ExtratoNotasPrazo.Turno = string.Format("{0} - {1}", quitacao.Caixa.Turno, Caixa.ObterDescricaoTurno(quitacao.Caixa.Turno));
            _ExtratoNotasPrazo.FormaQuitacao = "Apenas caixa";

            if (quitacao.Cliente.Prazo != null && quitacao.Cliente.Prazo.Id > 0)
                _ExtratoNotasPrazo.TipoPrazo = quitacao.Cliente.Prazo.Descricao;
            else
                _ExtratoNotasPrazo.TipoPrazo = string.Empty;

            _ExtratoNotasPrazo.ItensValorTotal = new List<ItemValorTotal>();

            // Totals lines carry fixed ids and signs: 1 for the statement total, 5 for credit
            // settled, 4 for interest, 2 for discount, 3 for surcharge, 6 for credit generated and
            // 7 for debit generated. Zero or absent amounts are left out, except the statement
            // total.
            _ExtratoNotasPrazo.ItensValorTotal.Add(new ItemValorTotal { Id = 1, DescricaoLabel = "TOTAL DESTE EXTRATO", Total = _ExtratoNotasPrazo.TotalExtrato.ToString("0.00"), Sinal = "(+)" });
            if (_HaverCliente > 0)
                _ExtratoNotasPrazo.ItensValorTotal.Add(new ItemValorTotal { Id = 5, DescricaoLabel = "HAVER CLIENTE QUITADO", Total = _HaverCliente.ToString("0.00"), Sinal = "(-)" });
            if (_Juros != 0)
                _ExtratoNotasPrazo.ItensValorTotal.Add(new ItemValorTotal { Id = 4, DescricaoLabel = "JUROS", Total = _Juros.ToString("0.00"), Sinal = "(+)" });
            if (_DescontoConcedido != 0)
                _ExtratoNotasPrazo.ItensValorTotal.Add(new ItemValorTotal { Id = 2, DescricaoLabel = "DESCONTO CONCEDIDO", Total = _DescontoConcedido.ToString("0.00"), Sinal = "(-)" });
            if (_AcrescimoCobrado != 0)
                _ExtratoNotasPrazo.ItensValorTotal.Add(new ItemValorTotal { Id = 3, DescricaoLabel = "ACRÉSCIMO COBRADO", Total = _AcrescimoCobrado.ToString("0.00"), Sinal = "(+)" });
            if (quitacao.HaverGerado != null)
                _ExtratoNotasPrazo.ItensValorTotal.Add(new ItemValorTotal { Id = 6, DescricaoLabel = "HAVER GERADO", Total = quitacao.HaverGerado.Valor.ToString("0.00"), Sinal = "(+)" });
            if (quitacao.AdiantamentoGerado != null)
                _ExtratoNotasPrazo.ItensValorTotal.Add(new ItemValorTotal { Id = 7, DescricaoLabel = "DÉBITO GERADO", Total = quitacao.AdiantamentoGerado.Valor.ToString("0.00"), Sinal = "(-)" });

            // The reported total is the settlement total, not the sum of the lines above.
            _ExtratoNotasPrazo.Total = Convert.ToDecimal(quitacao.ValorTotal);
            _ExtratoNotasPrazo.TextTotal = "TOTAL QUITADO";
            _ExtratoNotasPrazo.Emitente = Sistema.Registro.RazaoSocial;
            _ExtratoNotasPrazo.Endereco = Sistema.Registro.Endereco;
            _ExtratoNotasPrazo.Bairro = Sistema.Registro.Bairro;
            Data.Empresa empresa = Sistema.ObterEmpresaAtual();
            _ExtratoNotasPrazo.CNPJ = empresa.CNPJ;
            _ExtratoNotasPrazo.InscricaoEstadual = empresa.InscricaoEstadual;
            _ExtratoNotasPrazo.Telefone = empresa.TelefoneContato;
            if (empresa.CEP > 0)
                _ExtratoNotasPrazo.CEP = Util.FormatarCEP(empresa.CEP.ToString());
            _ExtratoNotasPrazo.Cidade = Sistema.Registro.Cidade + " - " + empresa.UF;

            return _ExtratoNotasPrazo;
        }

        /// <summary>
        /// Maps one procedure row to a note header. Id is the position used to link products, and a
        /// missing or non-numeric shift leaves TurnoId unset.
        /// </summary>
        private static NotaPrazoQuitada obterNotaPrazo(DataRow dataRowNotaPrazo, int Id)
        {
            NotaPrazoQuitada _NotaPrazo = new NotaPrazoQuitada();

            _NotaPrazo.Id = Id;
            _NotaPrazo.Nota_ID = int.Parse(dataRowNotaPrazo["NOTA_ID"].ToString());
            _NotaPrazo.DataMovimento = (DateTime)dataRowNotaPrazo["DAT_MOVIMENTO"];
            _NotaPrazo.TipoNota = int.Parse(dataRowNotaPrazo["NOTA_TIPO"].ToString());
            int turnoId = 0;
            if (int.TryParse(dataRowNotaPrazo["TURNO_ID"].ToString(), out turnoId))
                _NotaPrazo.TurnoId = turnoId;
            _NotaPrazo.Usuario = dataRowNotaPrazo["MOTORISTA"].ToString();
            _NotaPrazo.Placa = dataRowNotaPrazo["PLACA_ID"].ToString();
            _NotaPrazo.Km = dataRowNotaPrazo["KM"].ToString();
            _NotaPrazo.Marca = dataRowNotaPrazo["MARCA"].ToString();

            return _NotaPrazo;

        }

        /// <summary>
        /// Maps one procedure row to a product of the note at position IdNota. VAL_ITEM is cast
        /// directly, so it has to come back as decimal.
        /// </summary>
        private static ProdutoNotaPrazoQuitada obterProdutoNotaPrazo(DataRow dataRowProdutoNota, int IdNota)
        {
            ProdutoNotaPrazoQuitada _ProdutoNotaPrazo = new ProdutoNotaPrazoQuitada();

            _ProdutoNotaPrazo.IdNota = IdNota;
            _ProdutoNotaPrazo.Descricao = dataRowProdutoNota["DESCRICAO"].ToString();
            _ProdutoNotaPrazo.Qtde = Convert.ToDecimal(dataRowProdutoNota["QTDE"]);
            _ProdutoNotaPrazo.Valor = (decimal)dataRowProdutoNota["VAL_ITEM"];
            return _ProdutoNotaPrazo;
        }

        #endregion

        #region Consultas de Documentos para Quitação

        private static DataSet recuperarChequesDevolvidosCliente(string cpfCliente, out bool erro)
        {
            erro = false;

            DataSet dataSet = null;

            try
            {
                // Only digits are kept. For example, "123.456.789-01" becomes "12345678901", which
                // is compared with the cheque's and the responsible person's CPF/CNPJ.
                string cpfSomenteDigitos = new string((cpfCliente ?? string.Empty).Where(char.IsDigit).ToArray());

                // Only cheques without a cheque receipt are returned, meaning ones not yet
                // settled. The company filter is added only when IdEmpresaContasCorrentes is not
                // positive.
                string sql = string.Format(@"
                    SELECT chq.empresa_id,chq.cheque_semfundo_id,chq.conta_corrente_id,chq.banco_id,
                    chq.dat_emissao,chq.dat_debito,chq.num_cpf_cnpj,chq.nom_titular,
                    chq.num_agencia,chq.num_conta_corrente,chq.num_cheque,chq.val_cheque,
                    chq.observacoes ,p.nome as RESPONSAVEL
                    FROM cheque_semfundo chq
                    LEFT JOIN pessoa p ON (chq.empresa_pessoa_id=p.empresa_pessoa_id AND chq.pessoa_id=p.pessoa_id)
                    WHERE (chq.num_cpf_cnpj={0} OR p.num_cpf_cnpj= {0}) AND chq.recibo_pag_cheque_id IS NULL{1}", cpfSomenteDigitos, Sistema.Registro.IdEmpresaContasCorrentes > 0 ? string.Empty : " AND chq.empresa_id=" + Sistema.Registro.IdEmpresa);

                dataSet = PDV.ComunicacaoRetaguarda.ObterDados(sql);
            }
            catch (Exception e)
            {
                // Errors are logged and shown here. The caller only sees erro set and a null
                // result.
                string erro2 = Util.GetExceptionDetails(e);
                Util.GerarLog(TiposLog.ErroInterno, "ERRO na Quitação (2): " + erro2);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível consultar os documentos em aberto do cliente no servidor.\r\n\r\nVerifique a conexão e tente novamente.", TiposMensagem.ErroInterno);

                erro = true;
                return null;
            }

            return dataSet;
        }

        private static List<DocumentoQuitacaoPostoFacil> recuperarChequesDevolvidosEmAbertoCliente(string cpfCliente, out bool erro)
        {
            DataSet dataSet = recuperarChequesDevolvidosCliente(cpfCliente, out erro);

            if (dataSet == null)
                return null;

            var listaDocumentos = new List<DocumentoQuitacaoPostoFacil>();

            DataTable tabela = dataSet.Tables[0];

            foreach (DataRow dr in tabela.Rows)
            {
                DocumentoQuitacaoPostoFacil cheque = new DocumentoQuitacaoPostoFacil();
                cheque.IdEmpresa = Util.ToInt32(dr["EMPRESA_ID"].ToString());
                cheque.IdDocumento = Util.ToInt32(dr["CHEQUE_SEMFUNDO_ID"].ToString());
                // The debit date is the cheque's movement date, which sorts the list. It is also
                // compared with the register date only on the option 1 and 2 path.
                cheque.DataMovimento = (DateTime)dr["DAT_DEBITO"];
                cheque.DataEmissao = (DateTime)dr["DAT_EMISSAO"];
                // VAL_CHEQUE is cast directly, so the back office has to return it as decimal.
                cheque.ValorTotal = (decimal)dr["VAL_CHEQUE"];

                cheque.CPFCNPJ = cpfCliente;
                cheque.Banco = dr["BANCO_ID"].ToString();
                cheque.Agencia = dr["NUM_AGENCIA"].ToString();
                cheque.ContaCorrente = dr["NUM_CONTA_CORRENTE"].ToString();
                cheque.NumeroDocumento = dr["NUM_CHEQUE"].ToString();
                cheque.Usuario = dr["NOM_TITULAR"].ToString();
                cheque.Observacoes = dr["OBSERVACOES"].ToString();
                cheque.Responsavel = dr["RESPONSAVEL"].ToString();

                // Cheques carry no interest or adjustments, so their amount in any netting is
                // exactly ValorTotal.
                cheque.ValorJuros = 0;
                cheque.Desconto_Acrescimo = 0;
                cheque.Placa = string.Empty;

                cheque.Documento = "CHQ";

                listaDocumentos.Add(cheque);
            }

            listaDocumentos = listaDocumentos.OrderBy(r => r.DataMovimento).ToList();

            return listaDocumentos;
        }

        private static DataSet recuperarDocumentosQuitacaoCliente(int idCliente, out bool erro)
        {
            DataSet dataSet = null;
            erro = false;

            try
            {
                // The procedure receives NULL as company when IdEmpresaQuitacaoNotas is positive,
                // which widens the search beyond the current company. It also receives today's
                // date and 'S'.
                string procedure = string.Format("SELECT * FROM sp_quitacao_notas_prazo({0},{1},{2},'{3:yyyy-MM-dd}','S',NULL,NULL)"
                ,Sistema.Registro.IdEmpresaQuitacaoNotas > 0 ? "NULL" : Sistema.Registro.IdEmpresa.ToString(), Sistema.Registro.ObterIdEmpresaClientes(), idCliente, DateTime.Today);

                dataSet = PDV.ComunicacaoRetaguarda.ObterDados(procedure);
            }
            catch (Exception e)
            {
                string erro2 = Util.GetExceptionDetails(e);
                Util.GerarLog(TiposLog.ErroInterno, "ERRO na Quitação (3): " + erro2);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível consultar os documentos em aberto do cliente no servidor.\r\n\r\nVerifique a conexão e tente novamente.", TiposMensagem.ErroInterno);

                erro = true;
                return null;
            }

            return dataSet;
        }

        /// <summary>
        /// Maps each row of the client's open documents to a DocumentoQuitacaoPostoFacil, ordered
        /// by movement date. Returns null when the query failed, with erro set.
        /// </summary>
        public static List<DocumentoQuitacaoPostoFacil> RecuperarNotasAbertoCliente(int idCliente, out bool erro)
        {
            DataSet dataSet = recuperarDocumentosQuitacaoCliente(idCliente, out erro);

            if (dataSet == null)
                return null;

            var listaDocumentos = new List<DocumentoQuitacaoPostoFacil>();

            DataTable tabela = dataSet.Tables[0];

            foreach (DataRow dr in tabela.Rows)
            {

                DocumentoQuitacaoPostoFacil documento = new DocumentoQuitacaoPostoFacil();
                documento.IdEmpresa = Util.ToInt32(dr["EMPRESA_ID"].ToString());
                documento.IdDocumento = Util.ToInt32(dr["CHAVE_PRIMARIA"].ToString());
                documento.DataMovimento = (DateTime)dr["DAT_MOVIMENTO"];

                if (dr["CHAVE_SECUNDARIA"] != null)
                    documento.IdDocumentoSecundario = Util.ToInt32(dr["CHAVE_SECUNDARIA"].ToString());

                object vencimento = dr["DAT_VENCIMENTO"];

                // Due and closing dates are copied only when the column holds a DateTime. DBNull
                // leaves them unset.
                if (vencimento != null && !(vencimento is System.DBNull) && vencimento is DateTime?)
                    documento.DataVencimento = (DateTime)vencimento;

                object dataFechamento = dr["DAT_FECHAMENTO"];

                if (dataFechamento != null && !(dataFechamento is System.DBNull) && dataFechamento is DateTime?)
                    documento.DataFechamento = (DateTime)dataFechamento;

                documento.Documento = dr["DOC"].ToString();
                documento.NumeroDocumento = dr["NUM_DOCUMENTO"].ToString();
                documento.ValorTotal = (decimal)dr["VAL_TOTAL"];
                if (dr["VAL_JUROS"] != null && dr["VAL_JUROS"] is decimal)
                {
                    documento.ValorJuros = (decimal)dr["VAL_JUROS"];
                }
                // Desconto_Acrescimo becomes the surcharge minus the discount. For example, a
                // surcharge of 2.00 and a discount of 5.00 give -3.00, while the raw values are
                // kept in Acrescimo and Desconto for the receipt insert.
                if (dr["VAL_ACRESCIMO"] != null && dr["VAL_ACRESCIMO"] is decimal)
                {
                    documento.Desconto_Acrescimo = (decimal)dr["VAL_ACRESCIMO"];
                    documento.Acrescimo = (decimal)dr["VAL_ACRESCIMO"];
                }
                if (dr["VAL_DESCONTO"] != null && dr["VAL_DESCONTO"] is decimal)
                {
                    documento.Desconto_Acrescimo -= (decimal)dr["VAL_DESCONTO"];
                    documento.Desconto = (decimal)dr["VAL_DESCONTO"];
                }
                if (dr["VAL_TARIFA"] != null && dr["VAL_TARIFA"] is decimal)
                {
                    documento.Tarifa = (decimal)dr["VAL_TARIFA"];
                }

                documento.Usuario = dr["MOTORISTA_CONVENIADO"].ToString();
                documento.Placa = dr["PLACA"].ToString();
                
                // Only "S" marks a slip as linked to an unauthorized invoice, which blocks it in
                // SolicitarQuitacao.
                if (dr["SN_BOL_VINC_NFS_NAO_AUTORIZADAS"] != null)
                    documento.BoletoVinculadoNFNaoAutorizada = (dr["SN_BOL_VINC_NFS_NAO_AUTORIZADAS"].ToString() == "S");
                
                // The invoice status is set only for rows with an invoice model. A missing status
                // leaves StatusNFPFWin null, so the row is not blocked.
                if (dr["MODELO_NF"] != null &&  !Util.IsNullOrTrimEmpty(dr["MODELO_NF"].ToString()))
                    documento.StatusNFPFWin = (StatusNfPfWin)Util.ToInt32(dr["STATUS_NF"].ToString());
                                                    
                listaDocumentos.Add(documento);
            }

            listaDocumentos = listaDocumentos.OrderBy(r => r.DataMovimento).ToList();

            return listaDocumentos;
        }

        internal static List<Data.Quitacao> RecuperarQuitacoesPorPeriodoECF(DateTime dataInicial, DateTime dataFinal, int idECF)
        {
            // The final day is stretched to 23:59:59. For example, a final date at midnight covers
            // the whole day, and the initial date is used as given.
            dataFinal = dataFinal.AddHours(23);
            dataFinal = dataFinal.AddMinutes(59);
            dataFinal = dataFinal.AddSeconds(59);

            // Reads settlements of one printer by the printer movement date stored in
            // SolicitarQuitacao, ordered by the printer's user number.
            var queryRecibos = from quitacao in DAO.Query<Data.Quitacao>(Sistema.Sessao)
                               where quitacao.ECF.Id == idECF && quitacao.DataMovimentoECF >= dataInicial && quitacao.DataMovimentoECF <= dataFinal
                               orderby quitacao.ECF.NumeroUsuario
                               select quitacao;

            var listaQuitacoes = queryRecibos.ToList();

            return listaQuitacoes;
        }

        internal static List<Data.Quitacao> RecuperarQuitacoesPorPeriodoECF(DateTime dataInicial, DateTime dataFinal)
        {
            dataFinal = dataFinal.AddHours(23);
            dataFinal = dataFinal.AddMinutes(59);
            dataFinal = dataFinal.AddSeconds(59);

            // Same period filter as the overload above, for all printers.
            var queryRecibos = from quitacao in DAO.Query<Data.Quitacao>(Sistema.Sessao)
                               where quitacao.DataMovimentoECF >= dataInicial && quitacao.DataMovimentoECF <= dataFinal
                               orderby quitacao.ECF.NumeroUsuario
                               select quitacao;

            var listaQuitacoes = queryRecibos.ToList();

            return listaQuitacoes;
        }

        #endregion

        #region Cheques

        /// <summary>
        /// Checks whether the last cheque-as-change settlement was left unfinished, meaning the
        /// flag is still "1", and resets the flag. The operator is warned unless a pending sale is
        /// being recovered.
        /// </summary>
        public static void VerificarQuitacaoChequesPendente(bool recuperandoVendaPendente)
        {
            var valor = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.ExisteChequeUsadoComoTrocoNaUltimaOperacao);
            if (valor != null && valor == "1")
            {
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ExisteChequeUsadoComoTrocoNaUltimaOperacao, "0");

                if (!recuperandoVendaPendente)
                {
                    string msg = "ATENÇÃO! Os cheques usados como troco na última operação NÃO foram quitados!\r\n\r\nCaso a operação tenha sido concluída, é necessário fazer a quitação manualmente no PFWin!";
                    Util.GerarLog(TiposLog.ErroInterno, "Mensagem apresentada: " + msg);

                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msg, TiposMensagem.Advertencia);
                }
            }
        }

        #endregion

        /// <summary>
        /// Makes sure the settlement has a responsible employee when profile 259 is "s". It keeps
        /// asking until the identification is not cancelled, and assigns whatever the dialog
        /// returns as Funcionario. A settlement that already has an employee is returned as it is.
        /// </summary>
        public static Data.Quitacao IdentificarFuncionarioResponsavel(Data.Quitacao quitacao)
        {
            if (quitacao != null && (quitacao.Funcionario == null || quitacao.Funcionario.Id <= 0))
            {
                if (LeituraPerfis.LerValorPerfilGenerico(PF.Perfil259_GravarIdentificacaoPosResolverProblemasDispenserAB) == "s")
                {
                    Data.Funcionario funcionario = null;
                    bool erro = false;

                    do
                    {
                        erro = false;
                        RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario("funcionário responsável");
                        if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Cancelado)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A identificação do funcionário é obrigatória.", TiposMensagem.Informacao, "Quitação");
                            erro = true;
                        }
                        else
                            funcionario = retorno.Conteudo as Data.Funcionario;
                    } while (erro);

                    quitacao.Funcionario = funcionario;
                }
            }

            return quitacao;
        }
        #endregion
    }
}
