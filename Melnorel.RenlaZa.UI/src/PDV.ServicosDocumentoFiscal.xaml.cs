/*
 * Runs several till operations from the point-of-sale window. Each method asks the operator for
 * input through CacheDados.ComunicacaoUsuario and hands the real work to Business classes.
 * Imported pre-bills and phone top-ups finish by refreshing the current sale or opening the
 * payment screen through TelaPDV, so the window follows Business.PDV state after each call.
 * Deleting an imported pre-bill is gated by the BLOQUEAR_EXCLUSAO_ORCAMENTO profile, through a
 * delegate that the selection grid calls. Switching the fiscal document type writes
 * Business.DocumentoFiscal.TipoDocumentoFiscalAtual, and the print-model switch reads that value
 * to choose between the SAT extract and the NFC-e DANFE.
 */
using AMS.Profile;
using CrystalDecisions.CrystalReports.Engine;
using Hardcodet.Wpf.TaskbarNotification;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Reports;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;
using NFCe = Melnorel.RenlaZa.Data.NFCe;
using Usuario = Melnorel.RenlaZa.Data.Usuario;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Janela de vendas de produtos
    /// </summary>
    public partial class PDV : BaseWindow
    {
        #region Métodos

        /// <summary>
        /// Importar pré contas de empresas externas através de serviço integrador
        /// </summary>
        private void importarPreContaServicoIntegradorExterno()
        {
            // The status banner covers only the remote fetch and is hidden before any dialog
            // opens; a null or empty result goes straight to the no-pre-bills message.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando pré-contas externas");
            IList<PreContaExterna> preExternas = Business.PreConta.RecuperarPreContasAbertasServicoIntegradorExterno();
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (!Util.IsNullOrEmpty(preExternas))
            {
                // The typed list is copied item by item into a non-generic ArrayList, which is the
                // list handed to the selection grid below.
                IList itens = new ArrayList();
                foreach (object p in preExternas)
                    itens.Add(p);
                List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
                // Nested paths such as PreConta.NomeConsumidor read through the pre-bill held
                // inside each PreContaExterna entry.
                colunas.Add(new ColunaGridSelecao("NumeroDocumentoIntegrador", "Número", 10, TiposCampoPesquisa.Numero));
                colunas.Add(new ColunaGridSelecao("PreConta.DataHoraInicioOperacaoCPU", "Data/Hora", 50, TiposCampoPesquisa.DataHora));
                colunas.Add(new ColunaGridSelecao("PreConta.NomeConsumidor", "Cliente", 200, TiposCampoPesquisa.Texto));
                colunas.Add(new ColunaGridSelecao("PreConta.PlacaVeiculo", "Placa", 50, TiposCampoPesquisa.Texto));
                colunas.Add(new ColunaGridSelecao("PreConta.ValorTotalLiquido", "Valor", 50, TiposCampoPesquisa.Valor, 2));
                // Any positive value of this profile leaves only the OK button in the grid. The
                // same value also decides who may authorize deletion in
                // Delegate_ExcluirPreContaExterna.
                bool bloqueouExclusao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BLOQUEAR_EXCLUSAO_ORCAMENTO)) > 0;
                BotoesMensagem botoes = BotoesMensagem.OKCancelar;
                if (bloqueouExclusao)
                    botoes = BotoesMensagem.OK;

                // The delete handler is stored on Business.PreConta and then passed to the grid as
                // its extra button, labelled Excluir and bound to the Delete key.
                Business.PreConta.MetodoExcluirPreContaExterna = new DelegateMetodoBotao3TelaListagem(Delegate_ExcluirPreContaExterna);

                bool naoVoltar = false;
                // The grid reappears only when the operator cancels the item-editing screen.
                // Cancelling the grid itself, or finishing an import (successful or not), leaves
                // the loop.
                do
                {
                    RetornoComunicacaoUsuario resultado = CacheDados.ComunicacaoUsuario.ApresentarGridInformativo("Pré Contas externas", colunas, itens, "Selecione a pré conta a ser importada", true, Business.PreConta.MetodoExcluirPreContaExterna, botoes, "Excluir", Key.Delete);
                    if (resultado.Resultado == TiposRetornoComunicacaoUsuario.OK)
                    {
                        //Apresenta tela para alterar quantidades e descrições dos itens que forem digitados na pré conta
                        resultado = CacheDados.ComunicacaoUsuario.SolicitarAlteracaoItensPreContaExterna(resultado.Conteudo as PreContaExterna);
                        if (resultado.Resultado == TiposRetornoComunicacaoUsuario.OK)
                        {
                            //Indica que começou a importar um pré conta para que o sistema limpe o cache até que ela seja concluída
                            CacheDados.ImportandoPreContaExterna = true;
                            ResultadoMetodo resultadoImportar = Business.PreConta.ImportarPreContaServicoIntegradorExterno(resultado.Conteudo as PreContaExterna);
                            //Indica que terminou a importacao dos itens
                            CacheDados.ImportandoPreContaExterna = false;

                            // Any message from the import is shown whether the import succeeded or
                            // failed, and it is shown before the window is refreshed.
                            if (!Util.IsNullOrEmpty(resultadoImportar.Mensagem))
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(resultadoImportar.Mensagem, TiposMensagem.Informacao);
                            naoVoltar = false;
                            if (resultadoImportar.Sucesso)
                            {
                                // On success, the window reloads the current sale from
                                // Business.PDV.VendaAtual and recomputes its menu options to
                                // match.
                                TelaPDV.RecuperarVenda(Business.PDV.VendaAtual);
                                TelaPDV.AcertarMenuOpcoes();
                            }
                        }
                        else
                            naoVoltar = true;
                    }
                    else
                        naoVoltar = false;
                } while (naoVoltar);

            }
            else
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem pré contas a serem importadas.");
        }

        /// <summary>
        /// Método para excluir pré conta de empresa externa selecionada
        /// </summary>
        /// <param name="parametros">0: Pré conta externa</param>
        /// <returns>True caso a exclusão foi realizada, False caso contrário</returns>
        public object Delegate_ExcluirPreContaExterna(params object[] parametros)
        {
            // Stays false unless a deletion actually runs. A profile value of 0, a refused
            // authorization or a No answer all report that nothing was deleted.
            bool continuar = false;

            //Solicitar senha de acordo com o perfil
            int senha = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BLOQUEAR_EXCLUSAO_ORCAMENTO));

            if (senha > 0)
            {
                bool solicitaSenha = false;
                // A profile value of 4 skips role authorization and goes straight to the
                // confirmation question.
                if (senha == 4)
                    solicitaSenha = true;
                else
                {
                    PapeisUsuario papelLiberacao = PapeisUsuario.Supervisor;
                    // The mapping is: 1 asks for a manager, 2 for a supervisor and 3 for a
                    // cashier. Any other positive value except 4 falls back to supervisor.
                    switch (senha)
                    {
                        case 1:
                            papelLiberacao = PapeisUsuario.Gerente;
                            break;
                        case 3:
                            papelLiberacao = PapeisUsuario.Caixa;
                            break;
                        case 2:
                            papelLiberacao = PapeisUsuario.Supervisor;
                            break;
                        default:
                            papelLiberacao = PapeisUsuario.Supervisor;
                            break;
                    }

                    // The prompt title appends the integration service name. A null user means
                    // authorization was refused or cancelled, so deletion is never offered.
                    Usuario usuario = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Exclusão de OS " + Business.PreConta.ObterNomeServicoIntegradorExterno(), papelLiberacao);
                    if (usuario != null)
                        solicitaSenha = true;
                }

                if (solicitaSenha)
                {
                    // The deletion result from Business.PreConta becomes the return value, boxed
                    // as object to fit the delegate signature.
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente excluir este orçamento?", TiposMensagem.Pergunta))
                        continuar = Business.PreConta.ExcluirPreContaExterna(parametros[0] as PreContaExterna);
                }
            }

            return continuar;
        }

        /// <summary>
        /// Permite alternar o documento fiscal a ser emitido
        /// </summary>
        private void alternarDocumentoFiscal()
        {
            // NFC-e and CFe-SAT exclude each other here, and NFC-e wins when both are active. NF-e
            // is always offered. Each entry is pre-marked when it matches the type currently in
            // use.
            List<ItemListaOpcoes> itens = new List<ItemListaOpcoes>();

            if (Business.Sistema.NFCeAtiva)
                itens.Add(new ItemListaOpcoes((int)TiposDocumentoFiscal.NFCe, String.Format("{0} (Nota Fiscal ao Consumidor Eletrônica)", TiposDocumentoFiscal.NFCe.GetDescription()), (Business.DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NFCe)));
            else if (Business.Sistema.SATAtivo)
                itens.Add(new ItemListaOpcoes((int)TiposDocumentoFiscal.CFeSAT, String.Format("{0} SAT (Cupom Fiscal Eletrônico SAT)", TiposDocumentoFiscal.CFeSAT.GetDescription()), (Business.DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.CFeSAT)));

            itens.Add(new ItemListaOpcoes((int)TiposDocumentoFiscal.NFe, String.Format("{0} (Nota Fiscal Eletrônica)", TiposDocumentoFiscal.NFe.GetDescription()), (Business.DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NFe)));

            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Documento Fiscal", itens, true, false, "Selecione o documento fiscal a ser emitido");
            if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
            {
                // The option Id is the enum value cast to int when the list was built, so it casts
                // straight back to TiposDocumentoFiscal.
                TiposDocumentoFiscal tipoSelecionado = (TiposDocumentoFiscal)(retorno.Conteudo as ItemListaOpcoes).Id;
                // The type changes only if validation succeeds. Otherwise the current type stays
                // and the reason returned by validation is shown.
                ResultadoMetodo resultado = Business.DocumentoFiscal.ValidarPossibilidadeEmissaoDocumentoFiscal(tipoSelecionado);
                if (resultado.Sucesso)
                {
                    Business.DocumentoFiscal.TipoDocumentoFiscalAtual = tipoSelecionado;

                    // NFVendaPDVCFeSAT is true only while NF-e is the selected type, and it is
                    // reset to false on every other choice.
                    if (Business.DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NFe)
                        CacheDados.NFVendaPDVCFeSAT = true;
                    else
                    {
                        CacheDados.NFVendaPDVCFeSAT = false;
                        // Only a sale that is already started and bound to a different document
                        // type loses its linked fiscal document and is saved. An idle sale is left
                        // untouched.
                        if (Business.DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.CFeSAT && Business.PDV.VendaAtual.TipoDocumentoFiscal != Business.DocumentoFiscal.TipoDocumentoFiscalAtual
                            && Business.PDV.VendaAtual.Iniciada)
                        {
                            //Vendas no PDV com modelo CFe não pode manter uma NFCe como documento fiscal vinculado na venda
                            Business.PDV.VendaAtual.DocumentoFiscal = null;
                            Business.Venda.Salvar(Business.PDV.VendaAtual);
                        }
                    }

                    // Menu options are recomputed after every successful switch so they reflect
                    // the new document type.
                    TelaPDV.AcertarMenuOpcoes();
                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível emitir o tipo de documento selecionado.\r\n\r\nMotivo: " + resultado.Mensagem, TiposMensagem.Atencao);
                }
            }
        }

        /// <summary>
        /// Permite escolher o modelo do cupom do SAT
        /// </summary>
        private void alternarModeloDocumentoFiscal()
        {
            // The current document type decides which model is edited: CFe-SAT edits the SAT
            // extract model, and any other type edits the NFC-e DANFE model. A null result means
            // the operator cancelled, so the stored model and the menu stay as they were.
            if (Business.DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.CFeSAT)
            {
                ModelosImpressaoExtratoCFeSAT? modelo = ComunicacaoSAT.SelecionarModeloImpressaoExtrato(Business.PDV.VendaAtual, false);
                if (modelo != null)
                {
                    ComunicacaoSAT.ModeloImpressaoExtratoCFeSATSelecionado = modelo.Value;
                    TelaPDV.AcertarMenuOpcoes();
                }
            }
            else
            {
                ModelosImpressaoDanfeNFCe? modelo = Business.NFCe.SelecionarModeloImpressaoDanfe(Business.PDV.VendaAtual, false);
                if (modelo != null)
                {
                    Business.NFCe.ModeloImpressaoDanfeSelecionado = modelo.Value;
                    TelaPDV.AcertarMenuOpcoes();
                }
            }
        }

        /// <summary>
        /// Permite efetuar operações de correspondente bancário.
        /// </summary>
        private void correspondenteBancario()
        {
            // The payment screen opens first with a title and a zero amount. The banking
            // transaction then runs while the busy message blocks the window, and
            // RetornarCaixaLivre closes the screen once the transaction returns.
            TelaPDV.ApresentarTelaPagamento(false, null, 0, true, false, null, null, "Correspondente Bancário");

            //Exibimos a mensagem que o sistema esta em processamento
            ApresentarMensagemTela("Aguarde, em processamento...", TiposMensagemTela.INICIALIZANDO, true);
            //Realiza a transação de correspondente bancário.
            TEF.RealizarTransacaoCorrespondenteBancario();
            //Limpamos a mensagem em tela permitindo que a tela fique liberada
            LimparMensagemTela();
            //Fecha a tela de pagamento
            RetornarCaixaLivre();
        }

        /// <summary>
        /// Efetua uma recarga de Celular Online ou Física.
        /// </summary>
        private void recargaCelular()
        {
            RetornoComunicacaoUsuario retorno = null;
            // When a password is configured, it is read from the profile and decrypted before
            // being compared with what the operator typed. When none is configured, this check is
            // skipped entirely.
            string senhaAcesso = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SENHA_ACESSO_RECARGA_CEL);
            if (!Util.IsNullOrTrimEmpty(senhaAcesso))
            {
                senhaAcesso = Sistema.DescriptografarSenha(senhaAcesso);
                retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("Recarga de Celular", "Digite a senha de acesso à funcionalidade", 1, 10, true, false, null, 1, true);
                if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OK)
                    return;

                // Cancelling the prompt or typing a mismatched password ends the method before any
                // authorization or receipt is created.
                if ((retorno.Conteudo as string) != senhaAcesso)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Senha inválida", TiposMensagem.Atencao, "Recarga de Celular");
                    return;
                }
            }

            // Values below 3 require authorization: 0 asks for a manager, 2 for a cashier, and 1
            // or any negative value for a supervisor. Values of 3 and above open the feature
            // without asking.
            int exibirTela = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EXIBIR_TELA_RECARGA_CEL));
            if (exibirTela < 3)
            {
                PapeisUsuario papelUsuario = PapeisUsuario.Supervisor;
                if (exibirTela == 0)
                    papelUsuario = PapeisUsuario.Gerente;
                else if (exibirTela == 2)
                    papelUsuario = PapeisUsuario.Caixa;

                Usuario usuario = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Recarga de Celular", papelUsuario);
                if (usuario == null)
                    return;

                // The Id of the user who authorized access is written to the audit trail.
                Auditoria.Registrar("Autorizado o acesso à funcionalidade de Recarga de Celular", OperacoesTrilhaAuditoria.RECARGA_CEL, usuario.Id);
            }

            // A revenue type tied to the phone top-up subtype is required, because it is assigned
            // to the receipt created for the first top-up.
            TipoReceita tipoReceitaRecargaCel = Business.Caixa.RecuperarTipoReceitaCorrespondente(SubtipoReceita.RECARGA_CELULAR);
            if (tipoReceitaRecargaCel == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não será possível efetuar Recargas de Celulares, pois não existe nenhum tipo de Receita associado à essa operação.\r\n\r\nPor favor, revise o cadastro de Tipos de Receitas no PFWin");
            }
            else
            {
                // Null on the first pass. After an online top-up it becomes ONLINE, so later
                // requests keep the same modality.
                ModalidadesRecargaCelular? selecionarMesmaModalidade = null;
                bool realizouNovaPesquisa = false;
                do
                {
                    realizouNovaPesquisa = false;
                    //Realizamos uma nova pesquisa e solicitamos a recarga do celular        
                    Data.RecargaCelular rc = Business.RecargaCelular.SolicitarRecargaCelular(selecionarMesmaModalidade);
                    //Verificamos se efetuou a pesquisa e retornou o objeto de RecargaCelular
                    if (rc != null)
                    {
                        //Caso a receita ainda não foi iniciada, envia para utilizar como sendo os dados da venda para o documento Recibo
                        if (Business.PDV.ReceitaAtual == null)
                        {
                            // The receipt is created only once per operation, on the first top-up,
                            // and later passes reuse it. It is tied to
                            // Business.Sistema.UltimoCaixa and marked as in progress.
                            Business.PDV.ReceitaAtual = new Receita();
                            Business.PDV.ReceitaAtual.Caixa = Business.Sistema.UltimoCaixa;
                            Business.PDV.ReceitaAtual.EmAndamento = true;
                            Business.PDV.ReceitaAtual.TipoReceita = tipoReceitaRecargaCel;
                        }

                        //Adiciona o objeto a partir dos dados recuperados para a receita atual
                        Business.PDV.ReceitaAtual.RecargasCelular.Add(rc);

                        //Adicionamos o serviço na receita atual e o valor, efetuando o calculo quando este estiver sendo salvo
                        Business.PDV.ReceitaAtual.Valor = Math.Round(Business.PDV.ReceitaAtual.Valor + rc.Valor, 2);
                        //Dizemos que na receita atual este serviço pertence a ela.
                        rc.Receita = Business.PDV.ReceitaAtual;

                        //Criar um comando de salvar transacionado
                        List<ComandoBD> comandos = new List<ComandoBD>();
                        // Both writes run in one transaction. The receipt is saved or updated
                        // because it may already exist from an earlier pass, while the top-up is
                        // only updated. The total before this was rounded to two decimals after
                        // each addition; for example, 10.00 plus 15.50 gives 25.50.
                        comandos.Add(new ComandoBD(Business.PDV.ReceitaAtual, TipoComandoBD.SAVEORUPDATE));
                        comandos.Add(new ComandoBD(rc, TipoComandoBD.Atualizar));

                        //Adiciona os comandos da operação a transação
                        Business.DAO.ExecutarComandosTransacionados(comandos);
                    }

                    //Caso a transação seja online, pedimos se deseja efetuar mais alguma outra operação desta mesma forma.
                    if (Business.PDV.ReceitaAtual != null && !Util.IsNullOrEmpty(Business.PDV.ReceitaAtual.RecargasCelular) && Business.PDV.ReceitaAtual.RecargasCelular[0].Modalidade == ModalidadesRecargaCelular.Online)
                    {
                        // Only the first top-up's modality decides whether another is offered, so
                        // a physical first top-up ends the loop after one pass. Once an online
                        // top-up exists, the question is asked again even when
                        // SolicitarRecargaCelular returned null.
                        selecionarMesmaModalidade = ModalidadesRecargaCelular.Online;
                        realizouNovaPesquisa = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Recarga de Celular", "Deseja efetuar mais alguma recarga online nesta mesma operação?", TiposMensagem.Pergunta, true);
                    }
                } while (realizouNovaPesquisa);

                //Caso não exista uma receita, nem uma RecargaCelular não avança...       
                if (Business.PDV.ReceitaAtual != null && !Util.IsNullOrEmpty(Business.PDV.ReceitaAtual.RecargasCelular))
                {
                    //Solicitamos o funcionário que efetuou o recebimento
                    Funcionario funcionario = null;
                    bool solicitarFuncionario = false;
                    // Cancelling the identification shows a warning and asks again, so the
                    // operation cannot go on without an employee; any other result takes the
                    // returned content as the employee. After the employee is set on the receipt,
                    // the payment screen opens with the receipt's accumulated value and the
                    // receipt itself.
                    do
                    {
                        solicitarFuncionario = false;
                        retorno = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario("funcionário responsável");
                        if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Cancelado)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A identificação do funcionário é obrigatória.", TiposMensagem.Atencao, "Recarga de Celular");
                            solicitarFuncionario = true;
                        }
                        else
                            funcionario = retorno.Conteudo as Funcionario;
                    } while (solicitarFuncionario);

                    //Adicionamos o funcionário no movimento da receita
                    Business.PDV.ReceitaAtual.Funcionario = funcionario;

                    //Liga a tela de pagamento opcionando que o usuário efetue o pagamento da receita no PDV.
                    TelaPDV.ApresentarTelaPagamento(false, null, Business.PDV.ReceitaAtual.Valor, false, true, Business.PDV.ReceitaAtual);
                }
            }
        }

        /// <summary>
        /// Gera o arquivo de DF do Ato Cotepe 35/05.
        /// </summary>
        private void gerarArquivoDFAtoCotepe3505()
        {
            //Recupero o período que será gerado o arquivo
            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarPeriodoData("Arquivo DF Ato Cotepe 35/05", "Informe o período:");
            // Only an explicit cancel returns early; any other result is read as a
            // RetornoSelecaoPeriodo.
            if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Cancelado)
                return;

            DateTime dataInicial = (retorno.Conteudo as RetornoSelecaoPeriodo).DataInicial;
            DateTime dataFinal = (retorno.Conteudo as RetornoSelecaoPeriodo).DataFinal;

            // The file goes to the fiscal files folder and is named after both ends of the period
            // in ddMMyyyy form. Generating the same period again therefore targets the same path.
            string arquivoDF = Util.PastaArquivosFiscais + "\\" + string.Format("Arquivo_DF_AC3505_{0:ddMMyyyy}_{1:ddMMyyyy}.txt", dataInicial, dataFinal);
            try
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando 'Arquivo DF AC 35/05'");
                // A false result and an exception are reported differently. False gives a short
                // message, while an exception shows its details and is also written to the system
                // log.
                bool sucesso = Fiscal.GerarArquivoDFAtoCotepe3505(dataInicial, dataFinal, arquivoDF);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                if (sucesso)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Arquivo gerado com sucesso em: " + arquivoDF);
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nâo foi possível gerar o arquivo.");
            }
            catch (Exception ex)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gerar o arquivo." + Environment.NewLine + Environment.NewLine + "Detalhes: " + Util.GetExceptionDetails(ex), TiposMensagem.Erro);
                Util.GerarLog(TiposLog.Sistema, "Nâo foi possível gerar o Arquivo DF Ato Cotepe 35/05. Erro: " + Util.GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Exibe a tela para o usuário efetuar o vinculo manual de um cupom fiscal com uma nota fiscal específica
        /// </summary>
        private static void vincularNotaFiscalManual()
        {
            // The dialog is seeded with the current manual link, made modal over the active window
            // and kept on top. Its link is read back after it closes, however it was closed, and
            // replaces Business.PDV.VinculoNFManual.
            VinculaNotaCupomFiscal tela = new VinculaNotaCupomFiscal(Business.PDV.VinculoNFManual);
            tela.ShowActivated = true;
            tela.Owner = UIFunctions.ObterJanelaAtiva();
            tela.Topmost = true;
            tela.ShowDialog();

            Business.PDV.VinculoNFManual = tela.VinculoNotaCupomFiscal;
        }
        #endregion
    }
}
