/*
 * Static business rules for customers at the cashier: credit-balance lookups handed to CacheDados,
 * picking a customer from a search grid, a three-step change of customer on a credit sale,
 * operator and birthday messages, and credit refresh after reversed payments. The change of
 * customer runs in order. VerificarPossibilidadeTrocaClienteVenda checks the requisition state,
 * any linked NF and optional password approval. ValidarTrocaClienteVenda then checks the edited
 * sale and fills the out requisicao that EfetivarTrocaClienteVenda needs non-null. Efetivar saves
 * the sale, the requisition and a replication task in one transactional batch, refreshes both
 * customers' credit and prints the errata slip. All dialogs go through
 * CacheDados.ComunicacaoUsuario, and most checks show their own message before returning false or
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe de negócio de entidades do tipo Cliente
    /// </summary>
    public partial class Cliente
    {
        #region Métodos Estáticos

        /// <summary>
        /// Define o saldo de crédito de Nota a Prazo Determinante de uma instância de Venda
        /// </summary>
        /// <param name="venda">Venda</param>
        /// <returns>SaldoCredito da venda</returns>
        public static SaldoCredito DefinirSaldoCreditoNotaPrazoDeterminante(Data.Venda venda)
        {
            // The `as` cast yields null when the sale's Cliente is not a Data.Cliente, so the
            // cache lookup then gets a null customer along with the sale's conveniado and vehicle.
            return definirSaldoCreditoNotaPrazoDeterminante((venda.Cliente as Data.Cliente), venda.Conveniado, venda.Veiculo);
        }

        /// <summary>
        /// Define o saldo de crédito de Nota a Prazo Determinante de uma instância de HaveAdiantamento
        /// </summary>
        /// <param name="haverAdiantamento">Haver/Adiantamento</param>
        /// <returns>SaldoCredito do haver/adiantamento</returns>
        public static SaldoCredito DefinirSaldoCreditoNotaPrazoDeterminante(HaverAdiantamento haverAdiantamento)
        {
            // Same resolution as the Venda overload, taking customer, conveniado and vehicle from
            // the haver/adiantamento; a customer that is not a Data.Cliente becomes null.
            return definirSaldoCreditoNotaPrazoDeterminante((haverAdiantamento.Cliente as Data.Cliente), haverAdiantamento.Conveniado, haverAdiantamento.Veiculo);
        }

        /// <summary>
        /// Define o saldo de crédito de Nota a Prazo Determinante de alguns parâmetros
        /// </summary>
        /// <param name="cliente">Cliente</param>
        /// <param name="conveniado">Conveniado</param>
        /// <param name="veiculo">Veiculo</param>
        /// <returns>SaldoCredito</returns>
        private static SaldoCredito definirSaldoCreditoNotaPrazoDeterminante(Data.Cliente cliente, Data.Conveniado conveniado, Data.Veiculo veiculo)
        {
            // Both public overloads end here; the balance comes entirely from CacheDados, with no
            // rule applied in this class.
            return CacheDados.DefinirSaldoCreditoNotaPrazoDeterminante(cliente, conveniado, veiculo);
        }

        /// <summary>
        /// Seleciona um cliente em uma Grid de Pesquisa
        /// </summary>
        /// <param name="titulo">Título</param>
        /// <param name="instrucao">Instrução</param>
        /// <returns>Cliente</returns>
        public static Data.Cliente SelecionarGridPesquisa(string titulo, string instrucao)
        {
            // The processing status stays on screen only while the search runs and is hidden
            // before any message or grid appears.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando clientes");
            bool cancelarTecládoReduzido;
            string termoPesquisaTecladoReduzido;
            // The reduced-keyboard search reports through out parameters whether the user
            // cancelled and which term was typed; the term is later echoed in the grid
            // instruction.
            List<Data.Cliente> listaCliente = Business.Cliente.RecuperarTodos(CacheDados.IDsParametrosClientePesquisa, true, out cancelarTecládoReduzido, out termoPesquisaTecladoReduzido);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            // A cancelled keyboard search returns null silently, while an empty result returns
            // null after a message, so callers cannot tell the two apart by the return value.
            if (cancelarTecládoReduzido) return null;

            if (Util.IsNullOrEmpty(listaCliente))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Cliente não encontrado");
                return null;
            }

            // Propriedade is a property path on Data.Cliente, so the city and state columns read
            // through EnderecoPrincipal.Cidade of each listed customer.
            List<Data.Interfaces.ColunaGridSelecao> lstColunas = new List<Data.Interfaces.ColunaGridSelecao>();
            lstColunas.Add(new Data.Interfaces.ColunaGridSelecao() { Propriedade = "Codigo", Descricao = "Código", LarguraMinima = 45, TipoCampo = TiposCampoPesquisa.Numerico });
            lstColunas.Add(new Data.Interfaces.ColunaGridSelecao() { Propriedade = "Nome", Descricao = "Nome", LarguraMinima = 300, TipoCampo = TiposCampoPesquisa.Texto });
            lstColunas.Add(new Data.Interfaces.ColunaGridSelecao() { Propriedade = "EnderecoPrincipal.Cidade.Nome", Descricao = "Cidade", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.Texto });
            lstColunas.Add(new Data.Interfaces.ColunaGridSelecao() { Propriedade = "EnderecoPrincipal.Cidade.UF", Descricao = "UF", LarguraMinima = 23, TipoCampo = TiposCampoPesquisa.Texto });

            // Null becomes empty, non-blank text gets a line break, and the search-term note is
            // added only when a term was typed. Example: "Escolha o cliente" with term "ANA" gives
            // "Escolha o cliente\r\nClientes encontrados (pesquisa pelo termo 'ANA')". Text made
            // only of spaces gets no line break.
            if (instrucao == null) instrucao = string.Empty;
            else if (instrucao.Trim().Length > 0) instrucao += "\r\n";
            instrucao += Util.IsNullOrTrimEmpty(termoPesquisaTecladoReduzido) ? string.Empty : "Clientes encontrados (pesquisa pelo termo '" + termoPesquisaTecladoReduzido + "')";

            // Any result other than OK, such as closing the grid, makes the method return null.
            Data.Interfaces.RetornoComunicacaoUsuario ret = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa(titulo, lstColunas, listaCliente, instrucao, 1, false, null, true, "dataGridRowStyleClientes");
            if (ret.Resultado != Data.Interfaces.TiposRetornoComunicacaoUsuario.OK) return null;

            // The chosen row is reloaded by Id, so the caller receives the instance from
            // RecuperarPorId rather than the object held in the grid list.
            return Business.Cliente.RecuperarPorId(((Data.Cliente)ret.Conteudo).Id);
        }

        /// <summary>
        /// Verifica se pode efetuar a troca de cliente de uma venda
        /// </summary>
        /// <param name="venda">Venda a prazo</param>
        /// <param name="msgRetorno">Mensagem de Retorno</param>
        /// <returns>Indica se pode executar a operação</returns>
        public static bool VerificarPossibilidadeTrocaClienteVenda(Data.Venda venda, out string  msgRetorno)
        {
            // Every false return except a refused password approval fills msgRetorno; when
            // approval is refused the method returns false with msgRetorno still empty.
            msgRetorno = string.Empty;
            Data.Requisicao requisicao = null;
            // Only the first payment with a saved DetalhePgtoNotaPrazo (Id > 0) is looked up; the
            // loop breaks after that query even if it finds no requisition, so later payments are
            // never tried.
            foreach (Data.Pagamento pagamento in venda.Pagamentos)
            {
                // identificando a requisicao correspondente a venda (pelo ID da DetalhePagamentoNotaPrazo que relaciona o pagamento a requisição)
                if (!(pagamento.DetalhePgtoNotaPrazo == null) && pagamento.DetalhePgtoNotaPrazo.Id > 0)
                {
                    // The requisition is found by its DetalhePagamentoNotaPrazo Id in the current
                    // NHibernate session; SetMaxResults(1) keeps UniqueResult to at most one row,
                    // and it returns null when none exists.
                    NHibernate.ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Requisicao)).Add(Restrictions.Eq("this.DetalhePagamentoNotaPrazo.Id", pagamento.DetalhePgtoNotaPrazo.Id)).SetMaxResults(1);
                    requisicao = criteria.UniqueResult<Data.Requisicao>();
                    break;
                }
            }
            if (requisicao == null)
            {
                msgRetorno = "Não é possível efetuar a troca de cliente, pois a Requisição referente a esta venda a prazo não foi encontrada no banco de dados.";
                return false;
            }

            // verificação se a requisição foi quitada ou encerrada (mesmo se a requisição estiver CANCELADA no SVRSINCFACIL, pode ter sido gerada uma NF ou as requisições quitadas podem ter sido apagadas, de acordo com o expurgo)
            System.Data.DataSet dados = null;
            // Becomes true only when the back-office query finishes without an exception, even if
            // it returns no row; when true, the local Situacao checks below are skipped and the
            // back-office data alone decides.
            bool verificouDadosOnLine = false;
            try
            {
                // buscando dados da NF, do extrato e do pagamento da requisição
                dados = Business.PDV.ComunicacaoRetaguarda.ObterDados(string.Format("SELECT RECIBO_PAGAMENTO_ID, EXTRATO_ID, NF_MODELO1_ID FROM REQUISICAO WHERE EMPRESA_ID = {0} AND PDV_ID = {1} AND CFWIN_ID = {2} AND DAT_MOVIMENTO = '{3:yyyy-MM-dd}'", Sistema.IdEmpresa, requisicao.NumeroPDV, requisicao.Id, requisicao.DataMovimento));
                // When no row comes back nothing blocks the change here, yet the query still
                // counts as verified online.
                if (!Util.IsEmpty(dados) && !Util.IsEmpty(dados.Tables[0]) && !Util.IsNullOrEmpty(dados.Tables[0].Rows) && !Util.IsNullOrEmpty(dados.Tables[0].Rows[0].ItemArray))
                {
                    // A positive id in any column means the requisition has moved on; checks run
                    // in order receipt, statement, NF, and the first hit sets the message and
                    // returns false.
                    if (dados.Tables[0].Rows[0].ItemArray[0] != null && Util.ToInt32(dados.Tables[0].Rows[0].ItemArray[0].ToString()) > 0)
                    {
                        msgRetorno = "Não é possível efetuar a troca de cliente, pois a Requisição referente a esta venda a prazo já foi quitada.";
                        return false;
                    }
                    if (dados.Tables[0].Rows[0].ItemArray[1] != null && Util.ToInt32(dados.Tables[0].Rows[0].ItemArray[1].ToString()) > 0)
                    {
                        msgRetorno = "Não é possível efetuar a troca de cliente, pois a Requisição referente a esta venda a prazo já foi fechada (ou seja, já foi consolidada em um Extrato).";
                        return false;
                    }
                    if (dados.Tables[0].Rows[0].ItemArray[2] != null && Util.ToInt32(dados.Tables[0].Rows[0].ItemArray[2].ToString()) > 0)
                    {
                        msgRetorno = "Não é possível efetuar a troca de cliente, pois a Requisição referente a esta venda a prazo já foi fechada (ou seja, já gerou uma Nota Fiscal).";
                        return false;
                    }
                }
                verificouDadosOnLine = true;
            }
            catch (Exception ex)
            {
                // A failed query is logged and swallowed, so the decision falls back to the
                // locally stored requisition situation below.
                Util.GerarLog(TiposLog.Erro, "ERRO na consulta da situação da Requisição, para efetuar a troca de cliente: " + Util.GetExceptionDetails(ex));
            }

            // Offline fallback: a local Cancelada or Quitada requisition blocks the change; any
            // other situation lets it continue.
            if (!verificouDadosOnLine)
            {
                // verificação se a requisição foi excluída e ainda não está no extrato
                if (requisicao.Situacao == SituacoesNotaPrazo.Cancelada)
                {
                    msgRetorno = "Não é possível efetuar a troca de cliente, pois a Requisição referente a esta venda a prazo já foi excluída.";
                    return false;
                }

                // verificação se a requisição foi quitada e ainda está no extrato
                if (requisicao.Situacao == SituacoesNotaPrazo.Quitado)
                {
                    msgRetorno = "Não é possível efetuar a troca de cliente, pois a Requisição referente a esta venda a prazo já foi quitada.";
                    return false;
                }
            }

            // Runs whichever path decided above; a linked NF blocks the change unless it is
            // cancelled or denied.
            if (venda.NotaFiscal != null && venda.NotaFiscal.Situacao != SituacoesNotaFiscal.Cancelada && venda.NotaFiscal.Situacao != SituacoesNotaFiscal.Denegada)
            {
                msgRetorno = "Essa venda está vinculada a uma Nota Fiscal.\r\nPara efetuar a troca do cliente, faça primeiro o cancelamento da NF.";
                return false;
            }
            
            // se tiver a autorização habilitada, por parâmetro, solicitar autorização de Operador, Supervisor ou Gerente
            int parametroAutorizarTrocaClientePrazo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ParametroAutorizarTrocaClienteVendaPrazo));
            // Zero or a negative profile value skips approval; 2 requires a Supervisor, 3 a
            // Gerente, and any other positive value such as 1 or 4 falls to Operador.
            if (parametroAutorizarTrocaClientePrazo > 0)
            {
                PapeisUsuario papelUsuarioDesejadoAutorizacao = PapeisUsuario.Operador;
                if (parametroAutorizarTrocaClientePrazo == 2) papelUsuarioDesejadoAutorizacao = PapeisUsuario.Supervisor;
                else if (parametroAutorizarTrocaClientePrazo == 3) papelUsuarioDesejadoAutorizacao = PapeisUsuario.Gerente;

                Data.Usuario usuarioAutorizacao = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Troca de cliente da venda a prazo", papelUsuarioDesejadoAutorizacao);

                // A null approver ends the check with false and no message; the audit entry under
                // the approver's Id is written only when approval is granted.
                if (usuarioAutorizacao == null) return false;

                Auditoria.Registrar("Autorizada a troca de cliente da venda a prazo (VENDA_ID = " + venda.Id.ToString() + ")", OperacoesTrilhaAuditoria.PDV, usuarioAutorizacao.Id);
            }

            return true;
        }

        /// <summary>
        /// Valida se os dados da venda representam um troda válida do cliente
        /// </summary>
        /// <param name="vendaOriginal">Venda Original</param>
        /// <param name="vendaAlterada">Venda Alterada</param>
        /// <param name="requisicao">Requisição</param>
        /// <returns>Indica se os dados são válidos</returns>
        public static bool ValidarTrocaClienteVenda(Data.Venda vendaOriginal, Data.Venda vendaAlterada, out Data.Requisicao requisicao)
        {
            // The out requisicao stays null on the early failures; it is set before the credit
            // check, so a false from that check still leaves it filled.
            requisicao = null;

            //se o cliente e o conveniado e a placa são os mesmos
            if (vendaOriginal.Cliente.Id == vendaAlterada.Cliente.Id &&
                ((vendaOriginal.Conveniado == null && vendaAlterada.Conveniado == null) ||
                (vendaOriginal.Conveniado != null && vendaAlterada.Conveniado != null && vendaOriginal.Conveniado.Id == vendaAlterada.Conveniado.Id)) &&
                ((vendaOriginal.Veiculo == null && vendaAlterada.Veiculo == null) ||
                (vendaOriginal.Veiculo != null && vendaAlterada.Veiculo != null && vendaOriginal.PlacaVeiculo == vendaAlterada.PlacaVeiculo)))
            {
                // Reached when customer Id, conveniado Id (or both absent) and vehicle all match;
                // vehicles are compared by PlacaVeiculo only when both sales have one. Example:
                // the same customer with a different conveniado passes. Both sales must have a
                // non-null Cliente here, since their Ids are read before the prazo check below.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O cliente selecionado para a troca não pode ser o mesmo já identificado na venda", TiposMensagem.Aviso);
                return false;
            }

            // verificando se a venda que está sendo feita é a prazo...
            if (!VerificarSeVendaPossuiClientePrazo(vendaAlterada, true)) return false;

            // identificando a requisicao correspondente a venda (pelo ID da DetalhePagamentoNotaPrazo que relaciona o pagamento a requisição)
            foreach (Data.Pagamento pagamento in vendaOriginal.Pagamentos)
            {
                // Here the requisition comes from the payment's mapped Requisicao object, with no
                // database query; the first payment holding a saved one wins.
                if (pagamento.DetalhePgtoNotaPrazo != null && pagamento.DetalhePgtoNotaPrazo.Requisicao != null && pagamento.DetalhePgtoNotaPrazo.Requisicao.Id > 0)
                {
                    requisicao = pagamento.DetalhePgtoNotaPrazo.Requisicao;
                    break;
                }
            }

            //se a requisicao não foi reconhecida pelo sistema, não poderá alterar a venda
            if (requisicao == null)
            {
                // The failure is both logged and shown, because the caller receives only false.
                string msgRetorno = "Não foi possível efetivar a troca de cliente: A requisição não foi encontrada no banco de dados";
                Util.GerarLog(TiposLog.Erro, "ERRO: " + msgRetorno);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgRetorno, TiposMensagem.Erro);
                return false;
            }

            // se o parâmetro que autoriza a verificação do limite de crédito estiver preenchido
            int parametroAutorizarCreditoNotaPrazo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ParametroAutorizarUtilizacaoCreditoNotaPrazo));
            // A positive profile value turns on the credit authorization, checked against
            // vendaAlterada for the requisition's Valor; zero or below skips it.
            if (parametroAutorizarCreditoNotaPrazo > 0)
            {
                // The authorization shows its own dialogs; a false here ends validation with
                // requisicao already set.
                if (!VerificarAutorizacaoUtilizacaoCredito(TiposCredito.NotaPrazo, parametroAutorizarCreditoNotaPrazo, requisicao.Valor, vendaAlterada, null, null, null, true)) return false;
            }

            return true;
        }

        /// <summary>
        /// Efetiva a troca de cliente de uma venda
        /// </summary>
        /// <param name="vendaOriginal">Venda Original</param>
        /// <param name="vendaAlterada">Venda Alterada</param>
        /// <param name="funcionario">Funcionario</param>
        /// <param name="requisicao">Requisição</param>
        /// <returns>Venda Alterada</returns>
        public static Data.Venda EfetivarTrocaClienteVenda(Data.Venda vendaOriginal, Data.Venda vendaAlterada, Data.Funcionario funcionario, Data.Requisicao requisicao)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Efetivando troca de cliente");
            // The slip text and the audit string are built before vendaOriginal is overwritten
            // below; moving them later would print and log the new customer as the old one. The
            // audit string leaves out blank parts, and a plate of only hyphens or spaces counts as
            // blank, giving for example " Cliente ID=10 Placa=ABC-1234".
            string reportGerencial = gerarTextoRelatorioGerencialTrocaClienteVenda(vendaOriginal, vendaAlterada, funcionario);

            // Log para gerar trilha de auditoria
            string logTrocaClienteVenda = string.Format("Foi feita a troca de cliente na venda ID={0}. Dados antigos:{1}{2}{3}. Dados novos:{4}{5}{6}.{7}"
                , vendaOriginal.Id
                , vendaOriginal.Cliente != null && vendaOriginal.Cliente.Id > 0 ? " Cliente ID=" + vendaOriginal.Cliente.Id.ToString() : string.Empty
                , vendaOriginal.Conveniado != null && vendaOriginal.Conveniado.Id > 0 ? " Conveniado ID=" + vendaOriginal.Conveniado.Id.ToString() : string.Empty
                , vendaOriginal.PlacaVeiculo != null && !Util.IsNullOrTrimEmpty(vendaOriginal.PlacaVeiculo.Replace("-", "")) ? " Placa=" + vendaOriginal.PlacaVeiculo : string.Empty
                , vendaAlterada.Cliente != null && vendaAlterada.Cliente.Id > 0 ? " Cliente ID=" + vendaAlterada.Cliente.Id.ToString() : string.Empty
                , vendaAlterada.Conveniado != null && vendaAlterada.Conveniado.Id > 0 ? " Conveniado ID=" + vendaAlterada.Conveniado.Id.ToString() : string.Empty
                , vendaAlterada.PlacaVeiculo != null && !Util.IsNullOrTrimEmpty(vendaAlterada.PlacaVeiculo.Replace("-", "")) ? " Placa=" + vendaAlterada.PlacaVeiculo : string.Empty
                , funcionario != null && funcionario.Id > 0 ? " Funcionário: " + funcionario.Codigo.ToString() + " - " + funcionario.Nome : string.Empty);

            // Both customer Ids are taken before the swap, so the credit of the customer losing
            // the sale and of the one receiving it can each be refreshed afterwards.
            int idClienteOriginal = vendaOriginal.Cliente.Id;
            int idClienteAlterado = vendaAlterada.Cliente.Id;

            // alterando atributos de tela na venda
            vendaOriginal.Cliente = vendaAlterada.Cliente;
            // These assignments change vendaOriginal in memory; the same instance is then saved
            // and returned, so the caller's reference already holds the new customer, conveniado
            // and vehicle data.
            vendaOriginal.Conveniado = vendaAlterada.Conveniado;
            vendaOriginal.PlacaVeiculo = vendaAlterada.PlacaVeiculo;
            vendaOriginal.MarcaVeiculo = vendaAlterada.MarcaVeiculo;
            vendaOriginal.Motorista = vendaAlterada.Motorista;
            vendaOriginal.Kilometragem = vendaAlterada.Kilometragem;

            #region Alterando os atributos na venda original no banco da dados

            // The sale update, requisition update and replication insert go to
            // DAO.ExecutarComandosTransacionados as one batch, so all three are written in a
            // single transaction.
            List<ComandoBD> comandos = new List<ComandoBD>();

            //alterando a venda
            comandos.Add(new ComandoBD(vendaOriginal , TipoComandoBD.Atualizar));

            // alterando os clientes na requisicao
            requisicao.Cliente = vendaAlterada.Cliente as Data.Cliente;
            // The explicit cast throws InvalidCastException if Conveniado is not a
            // Data.Conveniado, whereas the `as` cast for Cliente just above yields null.
            requisicao.Conveniado = (Data.Conveniado)vendaAlterada.Conveniado;
            comandos.Add(new ComandoBD(requisicao, TipoComandoBD.Atualizar));

            // Inserindo Registro de Replicação
            Data.TarefaReplicacao replicacao = new Data.TarefaReplicacao();
            // The replication task is keyed by the sale Id, with operation "U" on table
            // TROCA_CLIENTE_VENDA, and stamped with local DateTime.Now.
            replicacao.ChavePrimaria = vendaOriginal.Id.ToString();
            replicacao.DataHoraInclusao = DateTime.Now;
            replicacao.Operacao = "U";
            replicacao.Tabela = "TROCA_CLIENTE_VENDA";

            comandos.Add(new ComandoBD(replicacao, TipoComandoBD.Inserir));

            DAO.ExecutarComandosTransacionados(comandos);

            #endregion

            // Reached only when the batch call returns without throwing, so the audit entry
            // follows a committed change.
            Auditoria.Registrar(logTrocaClienteVenda, OperacoesTrilhaAuditoria.PDV);

            // Atualiza a Posição de Crédito do cliente da venda original
            AtualizarPosicaoCreditoCliente(idClienteOriginal, true);

            // atualiza a Posição de Crédito do novo cliente também,
            // pois existe a possibilidade de o novo cliente ser o mesmo que está vinculado a alguma outra requisição que esteja sendo utilizada por pagamento
            // dessa forma mantemos o cadastro do limite de crédito disponível dos clientes devidamente atualizado
            AtualizarPosicaoCreditoCliente(idClienteAlterado, true);

            // imprimindo o relatorio gerencial da troca de cliente, para assinatura do operador...
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo comprovante de troca de cliente da venda");
            // Printing starts after the change is committed and both credit positions are
            // refreshed.
            ComunicacaoECF.ImprimirRelatorioGerencial(Business.Fiscal.IndiceTipoRelatorioGerencialVendaPrazo, reportGerencial);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A troca de cliente foi efetuada com sucesso.\r\n\r\nA partir de agora, caso seja gerada uma nova NF-e referente a essa venda, ela será gerada com os dados do novo cliente.", TiposMensagem.Aviso);

            // Returns the same vendaOriginal instance that was passed in, now holding the new
            // data.
            return vendaOriginal;
        }

        /// <summary>
        /// Gera texto do Relatório Gerencial de troca do Cliente da Venda (popular um comprovante para o operador assinar)
        /// </summary>
        /// <param name="vendaOriginal">Venda Original</param>
        /// <param name="vendaAlterada">Venda Alterada</param>
        /// <param name="funcionario">Funcionario</param>
        /// <returns>Texto do Comprovante</returns>
        private static string gerarTextoRelatorioGerencialTrocaClienteVenda(Data.Venda vendaOriginal, Data.Venda vendaAlterada, Data.Funcionario funcionario)
        {
            // Every line except the two customer blocks is centered to the printer's column count;
            // the fixed texts are space-padded to 40 characters so their lines keep a common left
            // edge once centered.
            int numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();
            StringBuilder sb = new StringBuilder();

            // cabeçalho
            sb.AppendLine(Util.CentralizarTexto("   ERRATA DOS DADOS DO CLIENTE CONSTANTE", numeroColunasImpressao));
            // Cupom fiscal and Nenhum both print the ECF/COO form, using ECF number 0 when no ECF
            // is linked. Example: ECF 3 and COO 1234 give "ECF: 003 COO: 001234,".
            if (vendaOriginal.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal || vendaOriginal.TipoDocumentoFiscal == TiposDocumentoFiscal.Nenhum)
            {
                sb.AppendLine(Util.CentralizarTexto("NO  CUPOM  FISCAL  ECF: " + (vendaOriginal.ECF != null && vendaOriginal.ECF.Id > 0 ? vendaOriginal.ECF.NumeroECF : 0).ToString("000") + " COO: " + vendaOriginal.NumeroCOO.ToString("000000") + ",", numeroColunasImpressao));
                sb.AppendLine(Util.CentralizarTexto("A VENDA EFETUADA  NO CUPOM FISCAL CITADO", numeroColunasImpressao));
            }
            else    // NF a Consumidor / NFC-e / NFS-e / NF-e
            {
                // Only NFC-e, NFS-e and NF-e supply a series; other document types keep null, and
                // the " SERIE" suffix is then left out.
                string seriesDocumentoFiscal = null;
                if (vendaOriginal.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                {
                    Data.NFCe nfce = vendaOriginal.DocumentoFiscal as Data.NFCe;
                    seriesDocumentoFiscal = nfce.Serie;
                }
                else if (vendaOriginal.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                {
                    Data.NFSe nfse = vendaOriginal.DocumentoFiscal as Data.NFSe;
                    seriesDocumentoFiscal = nfse.Serie;
                }
                else if (vendaOriginal.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe)
                {
                    NFe nfe = vendaOriginal.DocumentoFiscal as NFe;
                    seriesDocumentoFiscal = nfe.Serie;
                }

                // The sentence is justified at a fixed width of 40, not the printer width, and
                // each resulting line is then centered; the number is padded to nine digits, so
                // 123 becomes 000000123.
                foreach (string linha in Util.JustificarTextoLongo(string.Format("NO DOCUMENTO {0} {1:000000000}{2}, A VENDA EFETUADA NO DOCUMENTO CITADO", vendaOriginal.NomeTipoDocumentoFiscal, vendaOriginal.NumeroDocumentoFiscal, Util.IsNullOrTrimEmpty(seriesDocumentoFiscal) ? string.Empty : " SERIE " + seriesDocumentoFiscal), 40, true))
                    sb.AppendLine(Util.CentralizarTexto(linha, numeroColunasImpressao));
            }
            // The net total has two decimals and is left-padded to ten characters, so 1234.5
            // prints as "   1234.50", with the decimal separator of the current culture.
            sb.AppendLine(Util.CentralizarTexto("ACIMA NO VALOR DE R$ " + vendaOriginal.ValorTotalLiquido.ToString("0.00").PadLeft(10) + ",  O QUAL", numeroColunasImpressao));
            sb.AppendLine(Util.CentralizarTexto("REFERENCIOU  O CLIENTE COM OS DADOS DES-", numeroColunasImpressao));
            sb.AppendLine(Util.CentralizarTexto("CRITOS A SEGUIR:                        ", numeroColunasImpressao));
            sb.AppendLine(Util.CentralizarTexto(new string('-', numeroColunasImpressao), numeroColunasImpressao));

            // Dados Antigos
            string dadosOriginais = Venda.ObterTextoCupomBlocoDadosClienteVenda(vendaOriginal, true, false);
            // The customer blocks from Venda.ObterTextoCupomBlocoDadosClienteVenda are appended
            // without centering; the original block sits between the first pair of dashed rules.
            sb.AppendLine(dadosOriginais);

            sb.AppendLine(Util.CentralizarTexto(new string('-', numeroColunasImpressao), numeroColunasImpressao));
            sb.AppendLine(Util.CentralizarTexto("SOFRERAO  ALTERACOES  DEVIDO  A  ERRO DE", numeroColunasImpressao));
            sb.AppendLine(Util.CentralizarTexto("DIGITACAO  DO OPERADOR  DO SISTEMA NESTE", numeroColunasImpressao));
            sb.AppendLine(Util.CentralizarTexto("ESTABELECIMENTO.                        ", numeroColunasImpressao));
            sb.AppendLine(Util.CentralizarTexto("AUTORIZO  A  COBRANCA  DE  ACORDO COM OS", numeroColunasImpressao));
            sb.AppendLine(Util.CentralizarTexto("DADOS  ATUALIZADOS/MODIFICADOS DESCRITOS", numeroColunasImpressao));
            sb.AppendLine(Util.CentralizarTexto("ABAIXO:                                 ", numeroColunasImpressao));
            sb.AppendLine(Util.CentralizarTexto(new string('-', numeroColunasImpressao), numeroColunasImpressao));

            // Dados Atualizados
            string dadosAlterados = Venda.ObterTextoCupomBlocoDadosClienteVenda(vendaAlterada, true, false);
            sb.AppendLine(dadosAlterados);

            sb.AppendLine(Util.CentralizarTexto(new string('-', numeroColunasImpressao), numeroColunasImpressao));

            sb.AppendLine();
            sb.AppendLine(Util.CentralizarTexto("E POR ESTAR DE ACORDO COM AS INFORMACOES", numeroColunasImpressao)); 
            sb.AppendLine(Util.CentralizarTexto("ACIMA FIRMO O PRESENTE INSTRUMENTO.     ", numeroColunasImpressao));
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine(Util.CentralizarTexto(new string('_', numeroColunasImpressao), numeroColunasImpressao));
            // The signature line names the person of the new sale through ObterPessoaVenda, not
            // the original customer.
            sb.AppendLine(Util.CentralizarTexto(vendaAlterada.ObterPessoaVenda.Nome, numeroColunasImpressao));
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine(Util.CentralizarTexto(new string('_', numeroColunasImpressao), numeroColunasImpressao));
            sb.AppendLine(Util.CentralizarTexto("ASSINATURA DO OPERADOR DO SISTEMA", numeroColunasImpressao));
            // The operator's name is printed only for a saved funcionario and is passed through
            // Util.SubstringEx with the column count before centering.
            if (funcionario != null && funcionario.Id > 0) sb.AppendLine(Util.CentralizarTexto(Util.SubstringEx(funcionario.Nome, numeroColunasImpressao), numeroColunasImpressao));

            return sb.ToString();
        }

        /// <summary>
        /// Apresenta as mensagens de aviso do Cliente ou Conveniado, caso tenha.
        /// </summary>
        /// <param name="pessoa">Pessoa</param>
        public static void ApresentarMensagensCliente(Data.Pessoa pessoa)
        {
            // Holds at most one entry, the operator message; entries would be joined with line
            // breaks.
            List<string> lstMensagens = new List<string>();

            if (!Util.IsNullOrTrimEmpty(pessoa.MensagemOperador))
                lstMensagens.Add(pessoa.MensagemOperador);

            if (lstMensagens.Count > 0)
            {
                string tipoPessoa = "cliente";
                // The heading says conveniado only for a Conveniado instance; every other Pessoa
                // is called cliente.
                if (pessoa is Data.Conveniado)
                    tipoPessoa = "conveniado";

                string mensagem = string.Join("\r\n", lstMensagens);

                // The warning and the birthday greeting are independent, so a customer with both
                // sees two dialogs in this order.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("ATENÇÃO! Há mensagens para o " + tipoPessoa + ":\r\n\r\n" + mensagem, TiposMensagem.Aviso);
            }

            // se for pessoa fisica, e o aniversario do cliente for hoje...
            if (pessoa.TipoPessoa == "F" && pessoa.Fisica != null)
            {
                // A missing birth date becomes DateTime.MinValue and is skipped; only month and
                // day are compared, so a 29 February birthday matches only in leap years.
                DateTime dataNascimento = pessoa.Fisica.DataNascimento.GetValueOrDefault(DateTime.MinValue);
                if (dataNascimento != DateTime.MinValue && dataNascimento.Month == DateTime.Today.Month && dataNascimento.Day == DateTime.Today.Day)
                {
                    // Only the first space-separated word is used, so "MARIA DA SILVA" gives
                    // "FELIZ ANIVERSÁRIO, MARIA!"; a blank name drops the comma part entirely.
                    string primeiroNome = Util.IsNullOrTrimEmpty(pessoa.Nome) ? string.Empty : ", " + pessoa.Nome.Split(' ').First();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(string.Format("FELIZ ANIVERSÁRIO{0}!\r\nParabéns por essa data especial!", primeiroNome));
                }
            }
        }

        /// <summary>
        /// Verifica se a Venda possui Cliente e é Prazo
        /// </summary>
        /// <param name="venda">Venda</param>
        /// <param name="realizandoTrocaCliente">Caso esteja realizando a troca do cliente</param>
        /// <returns>Indica se atende todos os critérios para ser considerada cliente prazo</returns>
        public static bool VerificarSeVendaPossuiClientePrazo(Data.Venda venda, bool realizandoTrocaCliente)
        {
            // Checks run in order: identification, credit term (Prazo), then ClientePrecoEspecial.
            // Each failure shows its own message and returns false, so callers need no message of
            // their own. The flag changes only the wording used when no customer is identified.
            if (venda.Cliente == null || !(venda.Cliente.Id > 0))
            {
                if (realizandoTrocaCliente)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O cliente deve ser identificado para pagamento com Nota a Prazo", TiposMensagem.Cancelamento);
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O cliente deve ser identificado no início da venda para pagamento com Nota a Prazo", TiposMensagem.Cancelamento);

                return false;
            }
            else if (venda.Cliente.Prazo == null || !(venda.Cliente.Prazo.Id > 0))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nEsse cliente não está autorizado a fazer compras a prazo", venda.Cliente.Codigo, venda.Cliente.Nome), TiposMensagem.Cancelamento);
                return false;
            }
            else if (venda.ClientePrecoEspecial != null && venda.ClientePrecoEspecial.Id > 0)
            {
                // Any sale with a saved ClientePrecoEspecial is refused, even when the customer
                // has a Prazo.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido fazer vendas a prazo para o cliente CONSUMIDOR", TiposMensagem.Cancelamento);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Recalcula o Saldo do Cliente nos pagamentos que foram estornados
        /// </summary>
        /// <param name="pagamentos">Lista de Pagamentos</param>
        /// <param name="venda">Venda</param>
        public static void RecalcularPosicaoCreditoClientesPagamentosEstornados(List<Data.Pagamento> pagamentos, Data.Venda venda)
        {
            // gerando a lista de clientes que tinham pagamentos estornados...
            List<int> listaIdsClientesEstornados = new List<int>();
            
            // For each payment only the first matching kind counts: nota a prazo, then
            // cartas-frete, then cheques. Each customer Id is collected once, and each collected
            // customer's credit position is then refreshed in first-seen order. An empty list, or
            // payments with none of these details, refresh nothing.
            foreach (Data.Pagamento pagamento in pagamentos)
            {
                // se o cliente não estiver na lista, adiciona
                if (pagamento.DetalhePgtoNotaPrazo != null && pagamento.DetalhePgtoNotaPrazo.Requisicao != null && pagamento.DetalhePgtoNotaPrazo.Requisicao.Cliente != null && pagamento.DetalhePgtoNotaPrazo.Requisicao.Cliente.Id > 0)
                {
                    if (!listaIdsClientesEstornados.Contains(pagamento.DetalhePgtoNotaPrazo.Requisicao.Cliente.Id))
                        listaIdsClientesEstornados.Add(pagamento.DetalhePgtoNotaPrazo.Requisicao.Cliente.Id);
                }
                else if (pagamento.DetalhePgtoCartasFrete != null && pagamento.DetalhePgtoCartasFrete.CartasFrete != null)
                {
                    foreach (Data.CartaFrete cartaFrete in pagamento.DetalhePgtoCartasFrete.CartasFrete)
                    {
                        // se o cliente não estiver na lista, adiciona
                        if (cartaFrete.Cliente != null && cartaFrete.Cliente.Id > 0)
                        {
                            if (!listaIdsClientesEstornados.Contains(cartaFrete.Cliente.Id))
                                listaIdsClientesEstornados.Add(cartaFrete.Cliente.Id);
                        }
                    }
                }
                else if (pagamento.DetalhePgtoCheques != null && pagamento.DetalhePgtoCheques.Cheques != null)
                {
                    foreach (Data.Cheque cheque in pagamento.DetalhePgtoCheques.Cheques)
                    {
                        // For cheques the responsible person is resolved by
                        // Business.Cheque.ObterClienteResponsavelCheque together with the sale,
                        // and only a saved person (Id > 0) is counted.
                        Data.Pessoa pessoa = Business.Cheque.ObterClienteResponsavelCheque(cheque, venda);

                        // se o cliente não estiver na lista, adiciona
                        if (pessoa != null && pessoa.Id > 0)
                        {
                            if (!listaIdsClientesEstornados.Contains(pessoa.Id))
                                listaIdsClientesEstornados.Add(pessoa.Id);
                        }
                    }
                }
            }

            // atualizando a posição de crédito desses clientes...
            foreach (int idCliente in listaIdsClientesEstornados)
                AtualizarPosicaoCreditoCliente(idCliente, true);
        }

        #endregion Métodos Estáticos
    }
}
