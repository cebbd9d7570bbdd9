/*
 * Handles customers at the point of sale. SelecionarGridPesquisa searches customers, lists them in
 * a selection grid and reloads the chosen one. Moving a credit sale (nota a prazo) to another
 * customer takes three calls in order: VerificarPossibilidadeTrocaClienteVenda checks that the
 * sale can still change, ValidarTrocaClienteVenda checks the new data and hands back the
 * requisition, and EfetivarTrocaClienteVenda saves sale, requisition and a replication task in one
 * transacted call, then audits, refreshes credit and prints an errata report. The file also shows
 * customer messages and a birthday greeting, and recalculates credit positions for customers
 * touched by reversed payments or, once, for every customer. User interaction goes through
 * CacheDados.ComunicacaoUsuario, and NHibernate queries go through Sistema.Sessao.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Static methods only, with no fields, so every call depends only on its arguments, CacheDados
    /// and Sistema.
    /// </summary>
    public class Cliente
    {
        /// <summary>
        /// Passes the customer, conveniado and vehicle straight to CacheDados and returns its
        /// credit balance result unchanged.
        /// </summary>
        private static Melnorel.RenlaZa.Data.SaldoCredito definirSaldoCreditoNotaPrazoDeterminante(Melnorel.RenlaZa.Data.Cliente cliente, Melnorel.RenlaZa.Data.Conveniado conveniado, Melnorel.RenlaZa.Data.Veiculo veiculo)
        {
            return CacheDados.DefinirSaldoCreditoNotaPrazoDeterminante(cliente, conveniado, veiculo);
        }

        public static Melnorel.RenlaZa.Data.Cliente SelecionarGridPesquisa(string titulo, string instrucao)
        {
            // The status message is shown before the search and hidden right after it, before any
            // branch, so neither a cancelled search nor an empty result leaves it on screen.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando clientes");
            bool pesquisaCancelada;
            string termoPesquisaOriginal;
            // The out parameters report whether the user cancelled the search and which term was
            // typed; the term is reused below in the grid instruction.
            List<Melnorel.RenlaZa.Data.Cliente> clientes = RecuperarTodos(CacheDados.IDsParametrosClientePesquisa, true, out pesquisaCancelada, out termoPesquisaOriginal);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (pesquisaCancelada) return null; // se a pesquisa foi cancelada, não houve pesquisa e, portanto, retorna
            // A null list and an empty list are treated the same: the user is told no customer was
            // found and null is returned.
            if (Util.IsNullOrEmpty(clientes))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Cliente não encontrado");
                return null;
            }

            // Each column binds by property path, so the city and UF columns read through
            // EnderecoPrincipal.Cidade of every listed customer.
            List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
            colunas.Add(new ColunaGridSelecao { Propriedade = "Codigo", Descricao = "Código", LarguraMinima = 45, TipoCampo = TiposCampoPesquisa.Numerico });
            colunas.Add(new ColunaGridSelecao { Propriedade = "Nome", Descricao = "Nome", LarguraMinima = 300, TipoCampo = TiposCampoPesquisa.Texto });
            colunas.Add(new ColunaGridSelecao { Propriedade = "EnderecoPrincipal.Cidade.Nome", Descricao = "Cidade", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.Texto });
            colunas.Add(new ColunaGridSelecao { Propriedade = "EnderecoPrincipal.Cidade.UF", Descricao = "UF", LarguraMinima = 23, TipoCampo = TiposCampoPesquisa.Texto });

            // Builds the grid instruction. Null becomes empty; a non-blank instruction gets a line
            // break so the search-term sentence starts on its own line. Example: instrucao
            // "Selecione" with term "ana" gives "Selecione\r\nClientes encontrados (pesquisa pelo
            // termo 'ana')". A blank-only instruction such as "  " gets no break, and an empty
            // term adds nothing.
            if (instrucao == null)
                instrucao = String.Empty;
            else if (instrucao.Trim().Length > 0)
                instrucao += "\r\n";
            instrucao += Util.IsNullOrTrimEmpty(termoPesquisaOriginal) ? String.Empty : "Clientes encontrados (pesquisa pelo termo '" + termoPesquisaOriginal + "')";

            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa(titulo, colunas, clientes, instrucao, PesquisaModoDataGrid.ExportarHTML, false, null, true, "dataGridRowStyleClientes");
            // Any result other than Executado, such as the user closing the grid, returns null.
            // Otherwise the chosen row is reloaded through RecuperarPorId by its Id, so the caller
            // gets that result instead of the object listed in the grid.
            if (retorno.Resultado != TiposRetornoComunicacaoUsuario.Executado)
                return null;
            else
                return Cliente.RecuperarPorId((retorno.Conteudo as Melnorel.RenlaZa.Data.Cliente).Id);
        }

        /// <summary>
        /// Returns true only when the sale's requisition exists, is not settled or closed, any
        /// linked NF is cancelled and, if the profile demands it, a user with the required role
        /// authorizes by password. msgRetorno explains most refusals, but stays empty when the
        /// password prompt returns no user.
        /// </summary>
        public static bool VerificarPossibilidadeTrocaClienteVenda(Melnorel.RenlaZa.Data.Venda venda, out string msgRetorno)
        {
            msgRetorno = String.Empty;

            //Recupera a requisicao associada a venda
            Melnorel.RenlaZa.Data.Requisicao requisicao = null;
            // Only the first payment with a saved nota a prazo detail (Id > 0) is used. The
            // requisition is looked up by that detail's Id and at most one row is read. The loop
            // stops there even if the query finds nothing.
            foreach (Melnorel.RenlaZa.Data.Pagamento tmpPagamento in venda.Pagamentos)
            {
                if (tmpPagamento.DetalhePgtoNotaPrazo != null && tmpPagamento.DetalhePgtoNotaPrazo.Id > 0)
                {
                    requisicao = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Requisicao>().
                                          Add(Restrictions.Eq("this.DetalhePagamentoNotaPrazo.Id", tmpPagamento.DetalhePgtoNotaPrazo.Id)).
                                          SetMaxResults(1).UniqueResult<Melnorel.RenlaZa.Data.Requisicao>();
                    break;
                }
            }
            if (requisicao == null)
            {
                msgRetorno = "Não é possível efetuar a troca de cliente, pois a Requisição referente a esta venda a prazo não foi encontrada no banco de dados.";
                return false;
            }

            //Verifica na retaguarda se a Requisicao jah foi quitada ou fechada (Extrato ou Nota Fiscal)
            System.Data.DataSet dset = null;
            bool consultou = false;
            try
            {
                // Asks the back office for the requisition's settlement links, matched by company,
                // PDV number, requisition Id (as CFWIN_ID) and movement date as yyyy-MM-dd.
                // Columns are read by position: 0 receipt, 1 extract, 2 NF.
                dset = PDV.ComunicacaoRetaguarda.ObterDados(
                         String.Format(@"SELECT RECIBO_PAGAMENTO_ID, EXTRATO_ID, NF_MODELO1_ID FROM REQUISICAO 
                                          WHERE EMPRESA_ID = {0} AND PDV_ID = {1} AND CFWIN_ID = {2} AND DAT_MOVIMENTO = '{3:yyyy-MM-dd}'",
                                      Sistema.IdEmpresa, requisicao.NumeroPDV, requisicao.Id, requisicao.DataMovimento));
                // When no row comes back, nothing blocks here, and consultou still becomes true,
                // so the local Situacao fallback below is skipped.
                if (!Util.IsEmpty(dset) && !Util.IsEmpty(dset.Tables[0]) && !Util.IsNullOrEmpty(dset.Tables[0].Rows) &&
                  !Util.IsNullOrEmpty(dset.Tables[0].Rows[0].ItemArray))
                {
                    // Only the first row is checked, and any value that converts to more than zero
                    // blocks. The order of the checks picks the message: a row with receipt 10 and
                    // extract 5 reports "quitada", not the extract message.
                    if (dset.Tables[0].Rows[0].ItemArray[0] != null && Util.ToInt32(dset.Tables[0].Rows[0].ItemArray[0].ToString()) > 0)
                    {
                        msgRetorno = "Não é possível efetuar a troca de cliente, pois a Requisição referente a esta venda a prazo já foi quitada.";
                        return false;
                    }
                    if (dset.Tables[0].Rows[0].ItemArray[1] != null && Util.ToInt32(dset.Tables[0].Rows[0].ItemArray[1].ToString()) > 0)
                    {
                        msgRetorno = "Não é possível efetuar a troca de cliente, pois a Requisição referente a esta venda a prazo já foi fechada (ou seja, já foi consolidada em um Extrato).";
                        return false;
                    }
                    if (dset.Tables[0].Rows[0].ItemArray[2] != null && Util.ToInt32(dset.Tables[0].Rows[0].ItemArray[2].ToString()) > 0)
                    {
                        msgRetorno = "Não é possível efetuar a troca de cliente, pois a Requisição referente a esta venda a prazo já foi fechada (ou seja, já gerou uma Nota Fiscal).";
                        return false;
                    }
                }
                // Reached only when the query and the checks finish without an exception. A
                // failure is logged and leaves consultou false, which turns on the local check
                // below.
                consultou = true;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, "ERRO na consulta da situação da Requisição, para efetuar a troca de cliente: " + Util.GetExceptionDetails(ex));
            }
            if (!consultou)
            {
                // Fallback on the local requisition state when the back office could not be
                // queried. Only Excluida and RECEBIDA block; any other situation lets the check
                // continue.
                if (requisicao.Situacao == SituacoesNotaPrazo.Excluida)
                {
                    msgRetorno = "Não é possível efetuar a troca de cliente, pois a Requisição referente a esta venda a prazo já foi excluída.";
                    return false;
                }
                if (requisicao.Situacao == SituacoesNotaPrazo.RECEBIDA)
                {
                    msgRetorno = "Não é possível efetuar a troca de cliente, pois a Requisição referente a esta venda a prazo já foi quitada.";
                    return false;
                }
            }

            //Se soh invocar servico para a NF após emitir cupom, a NF precisará estar cancelada (soh altera código do cliente na NF se tiver processado). 
            //Jah se jah invoca servico para a NF antes de emitir cupom, a identificacao do cliente jah foi passada depois do F4 e antes do F5, e então a NF reflete a 
            //identificacao sem que tenha sido cancelada a NF.
            if (venda.NotaFiscal != null && venda.NotaFiscal.Situacao != SituacoesNotaFiscal.Cancelada && venda.NotaFiscal.Situacao != SituacoesNotaFiscal.CanceladaForaPrazo)
            {
                // Any linked NF not in Cancelada or CanceladaForaPrazo blocks the change, whatever
                // the back office answered.
                msgRetorno = "Essa venda está vinculada a uma Nota Fiscal.\r\nPara efetuar a troca do cliente, faça primeiro o cancelamento da NF.";
                return false;
            }

            // Profile value 0 or less needs no authorization. 2 requires Operador and 3
            // Supervisor; every other positive value, such as 1 or 5, falls back to Frentista.
            int iTrocaCliente = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PdvTrocaClienteNotaPrazo));
            if (iTrocaCliente > 0)
            {
                PapeisUsuario papel = PapeisUsuario.Frentista;
                if (iTrocaCliente == 2)
                    papel = PapeisUsuario.Operador;
                else if (iTrocaCliente == 3)
                    papel = PapeisUsuario.Supervisor;
                Melnorel.RenlaZa.Data.Usuario usuario = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Troca de cliente da venda a prazo", papel);
                // A refused or cancelled password prompt returns false with msgRetorno still
                // empty, so callers cannot rely on a message for every refusal.
                if (usuario == null)
                    return false;
                // The audit entry is recorded under the authorizing user's Id, not under the
                // logged-in operator.
                Auditoria.Registrar("Autorizada a troca de cliente da venda a prazo (VENDA_ID = " + venda.Id.ToString() + ")", OperacoesTrilhaAuditoria.Manutencao, usuario.Id);
            }

            return true;
        }

        /// <summary>
        /// The out requisicao is null on the early refusals but is already set when the credit
        /// authorization fails, so callers should use it only when true is returned.
        /// </summary>
        public static bool ValidarTrocaClienteVenda(Melnorel.RenlaZa.Data.Venda vendaOriginal, Melnorel.RenlaZa.Data.Venda vendaAlterada, out Melnorel.RenlaZa.Data.Requisicao requisicao)
        {
            requisicao = null;

            // Rejects a change that alters nothing. Customer Ids must match, conveniados must both
            // be null or share an Id, and vehicles must both be null or have the same
            // PlacaVeiculo. Example: customer 7, no conveniado, plate "ABC1234" on both sides is
            // rejected; the same customer with another plate passes.
            if (vendaOriginal.Cliente != null && vendaAlterada.Cliente != null && vendaOriginal.Cliente.Id == vendaAlterada.Cliente.Id)
            {
                if ((vendaOriginal.Conveniado == null && vendaAlterada.Conveniado == null) ||
                    (vendaOriginal.Conveniado != null && vendaAlterada.Conveniado != null && vendaOriginal.Conveniado.Id == vendaAlterada.Conveniado.Id))
                {
                    if ((vendaOriginal.Veiculo == null && vendaAlterada.Veiculo == null) ||
                      (vendaOriginal.Veiculo != null && vendaAlterada.Veiculo != null && vendaOriginal.PlacaVeiculo == vendaAlterada.PlacaVeiculo))
                    {                            
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O cliente selecionado para a troca não pode ser o mesmo já identificado na venda",
                          TiposMensagem.Advertencia);
                        return false;
                    }
                }
            }

            // Passes true so that, with no customer identified, the message leaves out the "start
            // of the sale" wording.
            if (!Cliente.VerificarSeVendaPossuiClientePrazo(vendaAlterada, true)) return false; //apresenta mensagem de que cliente não possui prazo, etc.            

            //Recupera a requisicao associada a venda
            foreach (Melnorel.RenlaZa.Data.Pagamento tmpPagamento in vendaOriginal.Pagamentos)
            {
                // Unlike VerificarPossibilidadeTrocaClienteVenda, which queries the session, this
                // takes the requisition object already attached to the original sale's first nota
                // a prazo detail that has a saved requisition.
                if (tmpPagamento.DetalhePgtoNotaPrazo != null && tmpPagamento.DetalhePgtoNotaPrazo.Requisicao != null && tmpPagamento.DetalhePgtoNotaPrazo.Requisicao.Id > 0)
                {
                    requisicao = tmpPagamento.DetalhePgtoNotaPrazo.Requisicao;
                    break;
                }              
            }
            if (requisicao == null)
            {
                string msgRetorno = "Não foi possível efetivar a troca de cliente: A requisição não foi encontrada no banco de dados";                
                Util.GerarLog(TiposLog.Erro, "ERRO: " + msgRetorno);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgRetorno, TiposMensagem.Erro);
                return false;
            }

            // A positive profile value triggers VerificarAutorizacaoUtilizacaoCredito for Prazo
            // credit. It receives the profile value, the requisition's Valor and the altered sale;
            // a false result aborts the change.
            int iUtilizacaoCreditoLoja = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PdvExigirAutorizacaoUsuarioVendaPrazo));
            if ((iUtilizacaoCreditoLoja > 0) && (!Cliente.VerificarAutorizacaoUtilizacaoCredito(TiposCredito.Prazo, iUtilizacaoCreditoLoja, requisicao.Valor,
              vendaAlterada, null, null, null, true))) return false;

            return true;
        }

        /// <summary>
        /// Both sales must carry a Cliente, since their Ids are read without null checks. The
        /// report text and audit message are built first because they read the original customer,
        /// conveniado and plate, which are overwritten further down.
        /// </summary>
        public static Melnorel.RenlaZa.Data.Venda EfetivarTrocaClienteVenda(Melnorel.RenlaZa.Data.Venda vendaOriginal, Melnorel.RenlaZa.Data.Venda vendaAlterada, Melnorel.RenlaZa.Data.Funcionario funcionario, Melnorel.RenlaZa.Data.Requisicao requisicao)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Efetivando troca de cliente");

            string txtRelGerencial = gerarTextoRelatorioGerencialTrocaClienteVenda(vendaOriginal, vendaAlterada, funcionario);

            // Each optional part becomes empty when absent. A plate counts only if something other
            // than hyphens remains, so "-" alone is left out. Example: " Cliente ID=5
            // Placa=ABC-1234" for the old data and " Cliente ID=9" for the new.
            string msgAuditoria = String.Format(@"Foi feita a troca de cliente na venda ID={0}. Dados antigos:{1}{2}{3}. Dados novos:{4}{5}{6}.{7}",
              vendaOriginal.Id,
              vendaOriginal.Cliente != null && vendaOriginal.Cliente.Id > 0 ? " Cliente ID=" + vendaOriginal.Cliente.Id.ToString() : String.Empty,
              vendaOriginal.Conveniado != null && vendaOriginal.Conveniado.Id > 0 ? " Conveniado ID=" + vendaOriginal.Conveniado.Id.ToString() : String.Empty,
              vendaOriginal.PlacaVeiculo != null && !Util.IsNullOrTrimEmpty(vendaOriginal.PlacaVeiculo.Replace("-", "")) ? " Placa=" + vendaOriginal.PlacaVeiculo : String.Empty,
              vendaAlterada.Cliente != null && vendaAlterada.Cliente.Id > 0 ? " Cliente ID=" + vendaAlterada.Cliente.Id.ToString() : String.Empty,
              vendaAlterada.Conveniado != null && vendaAlterada.Conveniado.Id > 0 ? " Conveniado ID=" + vendaAlterada.Conveniado.Id.ToString() : String.Empty,
              vendaAlterada.PlacaVeiculo != null && !Util.IsNullOrTrimEmpty(vendaAlterada.PlacaVeiculo.Replace("-", "")) ? " Placa=" + vendaAlterada.PlacaVeiculo : String.Empty,
              funcionario != null && funcionario.Id > 0 ? " Funcionário: " + funcionario.Codigo.ToString() + " - " + funcionario.Nome : String.Empty);

            //Altera na venda o cliente/conveniado/veiculo
            int idClienteOriginal = vendaOriginal.Cliente.Id;
            // Both customer Ids are saved before the sale is overwritten, so the original
            // customer's credit can still be recalculated after the change.
            int idClienteAlterado = vendaAlterada.Cliente.Id;
            // Vehicle data moves through PlacaVeiculo, MarcaVeiculo, Motorista and Kilometragem,
            // together with the customer and conveniado.
            vendaOriginal.Cliente = vendaAlterada.Cliente;
            vendaOriginal.Conveniado = vendaAlterada.Conveniado;
            vendaOriginal.PlacaVeiculo = vendaAlterada.PlacaVeiculo;
            vendaOriginal.MarcaVeiculo = vendaAlterada.MarcaVeiculo;
            vendaOriginal.Motorista = vendaAlterada.Motorista;
            vendaOriginal.Kilometragem = vendaAlterada.Kilometragem;

            //Cria o comando para atualizar a venda no banco
            List<ComandoBD> comandos = new List<ComandoBD>();
            // The sale update, the requisition update and the replication insert go into one list
            // and are run together by DAO.ExecutarComandosTransacionados.
            comandos.Add(new ComandoBD(vendaOriginal, TipoComandoBD.Atualizar));

            //Idem para a Requisição
            requisicao.Cliente = vendaAlterada.Cliente as Melnorel.RenlaZa.Data.Cliente;
            // The requisicao passed in gets the new customer and conveniado, so the credit record
            // follows the sale.
            requisicao.Conveniado = vendaAlterada.Conveniado;
            comandos.Add(new ComandoBD(requisicao, TipoComandoBD.Atualizar));

            //Registra a troca do cliente também para replicação
            Melnorel.RenlaZa.Data.TarefaReplicacao tarefaRepl = new Melnorel.RenlaZa.Data.TarefaReplicacao();
            // The replication task is keyed by the sale Id, with operation "U" on table
            // TROCA_CLIENTE_VENDA and local time as its inclusion time.
            tarefaRepl.ChavePrimaria = vendaOriginal.Id.ToString();
            tarefaRepl.DataHoraInclusao = DateTime.Now;
            tarefaRepl.Operacao = "U";
            tarefaRepl.Tabela = "TROCA_CLIENTE_VENDA";
            comandos.Add(new ComandoBD(tarefaRepl, TipoComandoBD.Inserir));

            //Executa comandos
            DAO.ExecutarComandosTransacionados(comandos);

            //Geração de log de auditoria
            Auditoria.Registrar(msgAuditoria, OperacoesTrilhaAuditoria.Manutencao);

            //Atualiza posicao de credito dos clientes envolvidos
            AtualizarPosicaoCreditoCliente(idClienteOriginal, true);
            // Runs after the commands are executed, so both customers are recalculated against the
            // moved requisition. When the change kept the customer and altered only the conveniado
            // or vehicle, both Ids are equal and the same customer is recalculated twice.
            AtualizarPosicaoCreditoCliente(idClienteAlterado, true);

            // The status text changes from saving to printing, and the errata report is printed on
            // the ECF only after the database work and the audit entry.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo comprovante de troca de cliente da venda");

            //Impressão do Relatorio  Gerencial
            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialVendaPrazo, txtRelGerencial);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A troca de cliente foi efetuada com sucesso.\r\n\r\nA partir de agora, caso seja gerada uma nova NF-e referente a essa venda, ela será gerada com os dados do novo cliente.",
              TiposMensagem.Advertencia);

            // Returns the same vendaOriginal instance, now holding the new customer data.
            return vendaOriginal;
        }

        /// <summary>
        /// Builds the signed errata text. Fixed phrases are laid out as 40-character lines and
        /// centered to the printer width from ComunicacaoECF. Between dashed separators come the
        /// old customer block and the new one, then signature lines for the customer and the
        /// operator.
        /// </summary>
        private static string gerarTextoRelatorioGerencialTrocaClienteVenda(Melnorel.RenlaZa.Data.Venda vendaOriginal, Melnorel.RenlaZa.Data.Venda vendaAlterada, Melnorel.RenlaZa.Data.Funcionario funcionario)
        {
            //Definindo o número de colunas a ser utilizado
            int numColunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            StringBuilder txtRelatorioGerencial = new StringBuilder();
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto("   ERRATA DOS DADOS DO CLIENTE CONSTANTE", numColunas));
            if (vendaOriginal.TipoDocumentoFiscal == TiposDocumentoFiscal.CF ||
                vendaOriginal.TipoDocumentoFiscal == TiposDocumentoFiscal.NaoEmitir)
            {
                // For CF or NaoEmitir sales, the ECF number is padded to 3 digits (0 with no ECF)
                // and the COO to 6. Example: ECF 2, COO 1234 gives "NO  CUPOM  FISCAL  ECF: 002
                // COO: 001234,".
                txtRelatorioGerencial.AppendLine(Util.CentralizarTexto("NO  CUPOM  FISCAL  ECF: " + ((vendaOriginal.ECF != null && vendaOriginal.ECF.Id > 0) ? vendaOriginal.ECF.NumeroECF : 0).ToString("000") + " COO: " + vendaOriginal.NumeroCOO.ToString("000000") + ",", numColunas));
                txtRelatorioGerencial.AppendLine(Util.CentralizarTexto("A VENDA EFETUADA  NO CUPOM FISCAL CITADO", numColunas));
            }
            else
            {
                string serieDocFiscal = null;
                // The series is read only for NFCe, NFSe and NFe. Other document types keep it
                // null, and the SERIE part is left out.
                if (vendaOriginal.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                    serieDocFiscal = (vendaOriginal.DocumentoFiscal as Melnorel.RenlaZa.Data.NFCe).Serie;
                else if (vendaOriginal.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                    serieDocFiscal = (vendaOriginal.DocumentoFiscal as Melnorel.RenlaZa.Data.NFSe).Serie;
                else if (vendaOriginal.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe)
                    serieDocFiscal = (vendaOriginal.DocumentoFiscal as Melnorel.RenlaZa.Data.NFe).Serie;

                // The number is padded to 9 digits, and the sentence is wrapped to 40 columns
                // before each line is centered. Example: number 123, series "1" gives "...
                // 000000123 SERIE 1, A VENDA EFETUADA NO DOCUMENTO CITADO".
                string textoDocFiscal = String.Format("NO DOCUMENTO {0} {1:000000000}{2}, A VENDA EFETUADA NO DOCUMENTO CITADO",
                  vendaOriginal.NomeTipoDocumentoFiscal, vendaOriginal.NumeroDocumentoFiscal,
                  Util.IsNullOrTrimEmpty(serieDocFiscal) ? String.Empty : " SERIE " + serieDocFiscal);
                foreach (string linhaTexto in Util.JustificarTextoLongo(textoDocFiscal, 40, true))
                    txtRelatorioGerencial.AppendLine(Util.CentralizarTexto(linhaTexto, numColunas));
            }
            // The net total gets two decimals and is left-padded to 10 characters, so 150.5
            // becomes "    150.50" and the phrase keeps its width.
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto("ACIMA NO VALOR DE R$ " + vendaOriginal.ValorTotalLiquido.ToString("0.00").PadLeft(10) + ",  O QUAL", numColunas));
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto("REFERENCIOU  O CLIENTE COM OS DADOS DES-", numColunas));
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto("CRITOS A SEGUIR:                        ", numColunas));
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto(new String('-', numColunas), numColunas));

            //Definindo o (bloco de) dados do cliente
            string textoBlocoDadosCliente = Venda.ObterTextoCupomBlocoDadosClienteVenda(vendaOriginal, true, false);
            // The customer blocks from Venda.ObterTextoCupomBlocoDadosClienteVenda are appended as
            // returned, without centering. The original sale's block comes first, then the altered
            // sale's block.
            txtRelatorioGerencial.AppendLine(textoBlocoDadosCliente);

            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto(new String('-', numColunas), numColunas));
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto("SOFRERAO  ALTERACOES  DEVIDO  A  ERRO DE", numColunas));
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto("DIGITACAO  DO OPERADOR  DO SISTEMA NESTE", numColunas));
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto("ESTABELECIMENTO.                        ", numColunas));
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto("AUTORIZO  A  COBRANCA  DE  ACORDO COM OS", numColunas));
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto("DADOS  ATUALIZADOS/MODIFICADOS DESCRITOS", numColunas));
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto("ABAIXO:                                 ", numColunas));
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto(new String('-', numColunas), numColunas));

            //Definindo o (bloco de) dados do novo cliente
            string txtBlocoDadosClienteAlterado = Venda.ObterTextoCupomBlocoDadosClienteVenda(vendaAlterada, true, false);
            txtRelatorioGerencial.AppendLine(txtBlocoDadosClienteAlterado);

            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto(new String('-', numColunas), numColunas));
            txtRelatorioGerencial.AppendLine();
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto("E POR ESTAR DE ACORDO COM AS INFORMACOES", numColunas));
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto("ACIMA FIRMO O PRESENTE INSTRUMENTO.     ", numColunas));
            txtRelatorioGerencial.AppendLine();
            txtRelatorioGerencial.AppendLine();
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto(new String('_', numColunas), numColunas));
            // The customer signature line carries the name from the altered sale's
            // ObterPessoaVenda, so the new party is the one who signs.
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto(vendaAlterada.ObterPessoaVenda.Nome, numColunas));
            txtRelatorioGerencial.AppendLine();
            txtRelatorioGerencial.AppendLine();
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto(new String('_', numColunas), numColunas));
            txtRelatorioGerencial.AppendLine(Util.CentralizarTexto("ASSINATURA DO OPERADOR DO SISTEMA", numColunas));
            // The operator's name is added only for a funcionario with Id > 0 and is cut to the
            // printer width.
            if (funcionario != null && funcionario.Id > 0)
                txtRelatorioGerencial.AppendLine(Util.CentralizarTexto(Util.SubstringEx(funcionario.Nome, numColunas), numColunas));

            return txtRelatorioGerencial.ToString();
        }

        /// <summary>
        /// Shows the operator message stored on the person, if any, then a birthday greeting on the
        /// matching day and month. The list holds at most the one MensagemOperador entry.
        /// </summary>
        public static void ApresentarMensagensCliente(Melnorel.RenlaZa.Data.Pessoa pessoa)
        {
            List<string> mensagensCliente = new List<string>();
            if (!Util.IsNullOrTrimEmpty(pessoa.MensagemOperador)) mensagensCliente.Add(pessoa.MensagemOperador);
            if (mensagensCliente.Count > 0)
            {
                string nomePessoa = "cliente";
                // Only the wording changes for a Conveniado; every other Pessoa is called
                // "cliente".
                if (pessoa is Melnorel.RenlaZa.Data.Conveniado) nomePessoa = "conveniado";
                string msgMontada = String.Join("\r\n", mensagensCliente);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("ATENÇÃO! Há mensagens para o " + nomePessoa + ":\r\n\r\n" + msgMontada, TiposMensagem.Advertencia);
            }

            // The greeting applies only to natural persons ("F") with Fisica data. A missing birth
            // date becomes MinValue and is skipped.
            if (pessoa.TipoPessoa == "F" && pessoa.Fisica != null)
            {
                DateTime dataNascimento = (pessoa.Fisica.DataNascimento != null) ? pessoa.Fisica.DataNascimento.GetValueOrDefault(DateTime.MinValue) : DateTime.MinValue;

                if (dataNascimento != DateTime.MinValue)
                {
                    // Only month and day are compared with today, so the birth year never matters.
                    if (dataNascimento.Month == DateTime.Today.Month)
                    {
                        if (dataNascimento.Day == DateTime.Today.Day)
                        {
                            // Uses the first space-separated word of the name, so "Maria Souza"
                            // gives ", Maria"; a blank name drops the comma part.
                            string nomePritmeiraPessoa = Util.IsNullOrTrimEmpty(pessoa.Nome) ? String.Empty : ", " + pessoa.Nome.Split(' ').First();
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(String.Format("FELIZ ANIVERSÁRIO{0}!\r\nParabéns por essa data especial!", nomePritmeiraPessoa));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Three gates in order: an identified customer (Id &gt; 0), a Prazo set on that customer,
        /// and no ClientePrecoEspecial on the sale. Each failure shows its own warning and returns
        /// false.
        /// </summary>
        public static bool VerificarSeVendaPossuiClientePrazo(Melnorel.RenlaZa.Data.Venda venda, bool realizandoTrocaCliente)
        {
            if (venda.Cliente == null || venda.Cliente.Id <= 0)
            {
                if (realizandoTrocaCliente)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O cliente deve ser identificado para pagamento com Nota a Prazo", TiposMensagem.Aviso);
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O cliente deve ser identificado no início da venda para pagamento com Nota a Prazo", TiposMensagem.Aviso);
                return false;
            }
            if (venda.Cliente.Prazo == null || venda.Cliente.Prazo.Id <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("{0} - {1}\r\n\r\nEsse cliente não está autorizado a fazer compras a prazo",
                  venda.Cliente.Codigo, venda.Cliente.Nome), TiposMensagem.Aviso);
                return false;
            }
            if (venda.ClientePrecoEspecial != null && venda.ClientePrecoEspecial.Id > 0) //evita recebimento em nota a prazo do cliente CONSUMIDOR
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido fazer vendas a prazo para o cliente CONSUMIDOR", TiposMensagem.Aviso);
                return false;
            }

            return true;
        }

        //Utilizado quando hah o estorno de um pagamento em Nota a Prazo
        public static void RecalcularPosicaoCreditoClientesPagamentosEstornados(List<Melnorel.RenlaZa.Data.Pagamento> pagamentos, Melnorel.RenlaZa.Data.Venda venda)
        {
            List<int> clientesCalculados = new List<int>(); //clientes que tiveram sua posição de crédito calculada para evitar repetição
            // Each payment adds customers through the first branch that applies: the nota a prazo
            // requisition's customer, else every carta frete customer, else the person responsible
            // for each cheque. Ids already in the list are skipped, so a customer with two
            // reversed payments is counted once.
            foreach (Melnorel.RenlaZa.Data.Pagamento pagamento in pagamentos)
            {
                if (pagamento.DetalhePgtoNotaPrazo != null && pagamento.DetalhePgtoNotaPrazo.Requisicao != null && pagamento.DetalhePgtoNotaPrazo.Requisicao.Cliente != null && pagamento.DetalhePgtoNotaPrazo.Requisicao.Cliente.Id > 0)
                {
                    if (!clientesCalculados.Contains(pagamento.DetalhePgtoNotaPrazo.Requisicao.Cliente.Id))
                        clientesCalculados.Add(pagamento.DetalhePgtoNotaPrazo.Requisicao.Cliente.Id);
                }
                else if (pagamento.DetalhePgtoCartasFrete != null && pagamento.DetalhePgtoCartasFrete.CartasFrete != null)
                {
                    foreach (Melnorel.RenlaZa.Data.CartaFrete cf in pagamento.DetalhePgtoCartasFrete.CartasFrete)
                    {
                        if (cf.Cliente != null && cf.Cliente.Id > 0 && !clientesCalculados.Contains(cf.Cliente.Id))
                            clientesCalculados.Add(cf.Cliente.Id);
                    }
                }
                else if (pagamento.DetalhePgtoCheques != null && pagamento.DetalhePgtoCheques.Cheques != null)
                {
                    foreach (Melnorel.RenlaZa.Data.Cheque ch in pagamento.DetalhePgtoCheques.Cheques)
                    {
                        // The responsible person is worked out per cheque from the cheque and the
                        // sale, not read from the payment.
                        Melnorel.RenlaZa.Data.Pessoa pessoaCheque = Cheque.ObterClienteResponsavelCheque(ch, venda);
                        if (pessoaCheque != null && pessoaCheque.Id > 0 && !clientesCalculados.Contains(pessoaCheque.Id))
                            clientesCalculados.Add(pessoaCheque.Id);
                    }
                }
            }

            // Recalculates only after every payment has been read, in the order the Ids were first
            // seen.
            foreach (int idCliente in clientesCalculados)
                AtualizarPosicaoCreditoCliente(idCliente, true);
        }

        /// <summary>
        /// Runs once per system. A stored flag of 1 returns at once, and the flag is written only
        /// after every customer has been processed.
        /// </summary>
        public static void RecalcularPosicaoCreditoTodosClientes()
        {
            string tmpNaoRecalcular = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.RecalcularSaldoCreditoClientesAoEntrarManutencaoClientesApenasUmaVez);
            if (Util.ToInt32(tmpNaoRecalcular) == 1)
                return;

            // Only the Id column is projected, so no full customer entities are loaded for the
            // loop.
            IList<int> idsClientes = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Cliente>().SetProjection(Projections.Property("Id")).List<int>();
            // With no customers, the method returns before writing the flag, so later calls query
            // again.
            if (Util.IsNullOrEmpty(idsClientes))
                return;

            int contador = 0;
            foreach (int idCliente in idsClientes)
            {
                // The pre-increment makes the progress counter 1-based, running from "(1/250)" to
                // "(250/250)".
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(String.Format("Calculando saldo de crédito dos clientes ({0}/{1})", ++contador, idsClientes.Count));
                AtualizarPosicaoCreditoCliente(idCliente, true);
            }
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            // With no exception handling in the loop, an exception skips this line, so the flag
            // stays unset and the next call starts again from the first customer.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.RecalcularSaldoCreditoClientesAoEntrarManutencaoClientesApenasUmaVez, 1);
        }
    }
}
