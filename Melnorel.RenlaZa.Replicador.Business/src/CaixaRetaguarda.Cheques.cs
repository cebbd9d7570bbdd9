/*
 * Applies replicated back-office rows to the register's NHibernate session, one row at a time.
 * Each processor receives the Firebird DataRow, the source id string and the kind of operation. It
 * first finds the local record, by id for banks and return reasons or by a "company|source id"
 * pair for cheques and returned cheques. It then deletes, updates or saves that record and flushes
 * the session. The cheque processors compare the CPF/CNPJ numbers from before and after the change
 * and queue the matching customers in Replicador.ListaIdsClientesRecalcularPosicaoCredito, except
 * during the initial replication. trataDuplicidadePrecoEspecial deletes the other special prices
 * that share the given price's customer or group and its item.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceProcess;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;
using NHibernate;
using F = NHibernate.Criterion.Restrictions;
using ClienteNegocio = Melnorel.RenlaZa.Business.Cliente;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        #region Tratamentos Diversos

        /// <summary>
        /// Tratar preço especial duplicado
        /// </summary>
        /// <param name="precoEspecial">Preço especial recém inserido/alterado</param>
        private void trataDuplicidadePrecoEspecial(PrecoEspecial precoEspecial)
        {
            // A null price is logged unconditionally rather than only when extra logging is on,
            // and nothing is queried.
            if (precoEspecial == null)
            {
                Util.GerarLog(TiposLog.Replicacao, "[TRATAMENTO PREÇO ESPECIAL] - Não é possível tratar um preço especial nulo");
                return;
            }

            // Every failure below is caught, logged and recorded as an event without being
            // rethrown, so the caller carries on with the rest of the replication.
            try
            {
                if (Sistema.GerarLogsAdicionais)
                {
                    Util.GerarLog(TiposLog.Replicacao, $"[TRATAMENTO PREÇO ESPECIAL] - Início");
                    // A missing Combustivel, Produto, Pessoa or GrupoPreco is written as id 0 so
                    // the log line can be built without null checks.
                    string log = $"[TRATAMENTO PREÇO ESPECIAL] - A processar - ID: {precoEspecial.Id} | Tipo preço: {precoEspecial.TipoPrecoEspecial} | " +
                        $"Combustível: {(precoEspecial.Combustivel != null ? precoEspecial.Combustivel.Id : 0)} | " +
                        $"Produto: {(precoEspecial.Produto != null ? precoEspecial.Produto.Id : 0)} | " +
                        $"Valor: {precoEspecial.ValorPreco} | " +
                        $"Pessoa: {(precoEspecial.Pessoa != null ? precoEspecial.Pessoa.Id : 0)} | " +
                        $"Grupo de preço: {(precoEspecial.GrupoPreco != null ? precoEspecial.GrupoPreco.Id : 0)}";
                    Util.GerarLog(TiposLog.Replicacao, $"{log}");
                }


                // These flags decide which single owner filter and which single item filter the
                // query receives in the if/else chains below.
                bool preencherId_Produto = (precoEspecial.Produto != null);
                bool preencherId_Combustivel = (precoEspecial.Combustivel != null);
                bool preencherId_Servico = (precoEspecial.Servico != null);
                bool preencherId_ProdutoNivel1 = (precoEspecial.ProdutoNivel1 != null);
                bool preencherId_ServicoNivel1 = (precoEspecial.ServicoNivel1 != null);
                bool preencherId_Pessoa = (precoEspecial.Pessoa != null);
                bool preencherId_GrupoPrecoEspecial = (precoEspecial.GrupoPreco != null);

                var query = this.Sessao.QueryOver<PrecoEspecial>();

                // The owner filter takes the customer first and ignores the group when both are
                // set; a price tied to neither has no duplicate scope, so the method stops here.
                if (preencherId_Pessoa) query.Where(x => x.Pessoa.Id == precoEspecial.Pessoa.Id);
                else if (preencherId_GrupoPrecoEspecial) query.Where(x => x.GrupoPreco.Id == precoEspecial.GrupoPreco.Id);
                else
                {
                    Util.GerarLog(TiposLog.Replicacao, $"[TRATAMENTO PREÇO ESPECIAL] - O preço especial id: {precoEspecial.Id} não esta vinculado a uma pessoa e nem a um grupo");
                    return;
                }

                // The item filter follows a fixed priority: Produto, then Combustivel, Servico,
                // ProdutoNivel1 and ServicoNivel1. Only the first filled item is matched, and no
                // other column such as TipoPrecoEspecial is compared.
                if (preencherId_Produto) query.Where(x => x.Produto.Id == precoEspecial.Produto.Id);
                else if (preencherId_Combustivel) query.Where(x => x.Combustivel.Id == precoEspecial.Combustivel.Id);
                else if (preencherId_Servico) query.Where(x => x.Servico.Id == precoEspecial.Servico.Id);
                else if (preencherId_ProdutoNivel1) query.Where(x => x.ProdutoNivel1.Id == precoEspecial.ProdutoNivel1.Id);
                else if (preencherId_ServicoNivel1) query.Where(x => x.ServicoNivel1.Id == precoEspecial.ServicoNivel1.Id);
                else
                {
                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, $"[TRATAMENTO PREÇO ESPECIAL] - Não há um id de item (produto, combustível, serviço, produto nível 1 ou serviço nível 1) válido para recuperar registros do CFWin");
                    return;
                }

                // Sorting by Id only fixes the order in which the duplicates are logged and
                // deleted. The kept record is chosen by id, not by position.
                IList<PrecoEspecial> precosEspeciais = query.OrderBy(x=>x.Id).Asc.List();
                if (precosEspeciais != null && precosEspeciais.Count > 0)
                {
                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, $"[TRATAMENTO PREÇO ESPECIAL] - Foi encontrado(s) {precosEspeciais.Count} preço(s) especial(is) para o mesmo item");

                    // The given price is always kept and every other match is removed. Example:
                    // the price with id 50 belongs to Pessoa 7 and Produto 12, and the query
                    // returns ids 30 and 50; resultado is [30], so only 30 is deleted.
                    List<PrecoEspecial> resultado = precosEspeciais.Where(x => x.Id != precoEspecial.Id).ToList();

                    if (resultado != null && resultado.Count > 0)
                    {

                        Util.GerarLog(TiposLog.Replicacao, $"[TRATAMENTO PREÇO ESPECIAL] - Do(s) {precosEspeciais.Count} registro(s) encontrado(s) {resultado.Count}  preço(s) especial(is) será(ão) excluído(s)");

                        //Deleta os itens com id diferente do preço especial recentemente inserido/alterado
                        foreach (PrecoEspecial pEspecial in resultado)
                        {
                            if (Sistema.GerarLogsAdicionais)
                            {
                                string log = $"[TRATAMENTO PREÇO ESPECIAL] - A excluir - ID: {pEspecial.Id} | Tipo preço: {pEspecial.TipoPrecoEspecial} | " +
                                             $"Combustível: {(pEspecial.Combustivel != null ? pEspecial.Combustivel.Id : 0)} | " +
                                             $"Produto: {(pEspecial.Produto != null ? pEspecial.Produto.Id : 0)} | " +
                                             $"Valor: {pEspecial.ValorPreco} | " +
                                             $"Pessoa: {(pEspecial.Pessoa != null ? pEspecial.Pessoa.Id : 0)} | " +
                                             $"Grupo de preço: {(pEspecial.GrupoPreco != null ? pEspecial.GrupoPreco.Id : 0)}";

                                Util.GerarLog(TiposLog.Replicacao, $"{log}");
                            }

                            // The delete is only registered in the session here; this method never
                            // flushes.
                            this.Sessao.Delete(pEspecial);
                        }
                    }
                    else
                    {
                        if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, $"[TRATAMENTO PREÇO ESPECIAL] - Não possui duplicidade para o item do preço especial");
                    }
                }
                else
                {
                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, $"[TRATAMENTO PREÇO ESPECIAL] - Não possui preços especiais no CFWin para tratativas");
                }
            }
            catch (Exception ex)
            {
                Sistema.RegistrarEvento(TipoRegistroEvento.Erro, ex.Message);
                Util.GerarLog(TiposLog.Replicacao, "[TRATAMENTO PREÇO ESPECIAL] - NÃO FOI POSSÍVEL TRATAR PREÇOS DUPLICADOS: " + ex.Message);
            }
            finally
            {
                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, $"[TRATAMENTO PREÇO ESPECIAL] - Fim");
            }
        }

        #endregion

        #region Processadores de table

        /// <summary>
        /// Processa os dados dos Bancos
        /// </summary>
        /// <param name="dadosPF">Linha do dataset do Firebird</param>
        /// <param name="id">Id do registro no Firebird</param>
        /// <param name="tipo">Tipo da alteração</param>
        private void processarBanco(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // The id string is compared with the Banco primary key through IdEq.
            ICriteria criteria = this.Sessao.CreateCriteria<Banco>();
            criteria.Add(F.IdEq(id));

            Banco banco = criteria.UniqueResult<Banco>();

            bool jaExiste = banco != null;

            // Caso seja para excluir o registro
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                // A delete for a bank that is missing locally does nothing but still flushes.
                if (jaExiste)
                    this.Sessao.Delete(banco);
                this.Sessao.Flush();
                return;
            }

            // Caso não exista
            banco = banco ?? new Banco();

            // The key is taken again from the BANCO_ID column rather than from the id parameter,
            // so a new record gets the source's id.
            banco.Id = Replicador.Field<int>(dadosPF, "BANCO_ID");
            banco.NomeBanco = Replicador.Field<string>(dadosPF, "NOM_BANCO");

            // Save versus Update is chosen by whether the earlier lookup found the row, not by the
            // operation type. An Alterar for a missing bank therefore inserts it.
            if (!jaExiste)
                this.Sessao.Save(banco);
            else
                this.Sessao.Update(banco);

            this.Sessao.Flush();
        }

        /// <summary>
        /// Processa os dados dos Cheques
        /// </summary>
        /// <param name="dadosPF">Linha do dataset do Firebird</param>
        /// <param name="id">Id do registro no Firebird</param>
        /// <param name="tipo">Tipo da alteração</param>
        private void processarCheque(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = this.Sessao.CreateCriteria<Cheque>();
            // The id is expected to be "company|source cheque id"; for example "3|1542" searches
            // for IdEmpresa 3 and PFWinId 1542. A string without '|' makes identificadores[1]
            // throw.
            string[] identificadores = id.Split('|');
            criteria.Add(F.Eq("IdEmpresa", Util.ToInt32(identificadores[0])));
            criteria.Add(F.Eq("PFWinId", Util.ToInt32(identificadores[1])));

            // The result is unproxied one level deep, so its associations such as
            // DetalhePagamentoCheque can be read after the lookup.
            Cheque cheque = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Cheque>(this.Sessao, criteria, (int)DAO.TiposProxiesUnproxy.UnproxyUmPonto);

            bool jaExiste = cheque != null;
            if (!jaExiste && dadosPF != null)
            {
                // Fallback search for a cheque that was created locally and is known to the source
                // by CFWIN_ID. It runs only when CFWIN_ID, PDV_ID and EMPRESA_ID are all positive;
                // a null value fails the lifted "> 0" comparison. It also needs a matching
                // movement date.
                if (Replicador.Field<int?>(dadosPF, "CFWIN_ID") > 0 && Replicador.Field<short?>(dadosPF, "PDV_ID") > 0 && Replicador.Field<int?>(dadosPF, "EMPRESA_ID") > 0)
                {
                    criteria = this.Sessao.CreateCriteria<Cheque>();
                    criteria.Add(F.IdEq(Replicador.Field<int?>(dadosPF, "CFWIN_ID") ?? 0));
                    criteria.Add(F.Eq("NumeroPDV", Replicador.Field<short?>(dadosPF, "PDV_ID") ?? 0));
                    criteria.Add(F.Eq("IdEmpresa", Replicador.Field<int?>(dadosPF, "EMPRESA_ID") ?? 0));
                    criteria.Add(F.Eq("DataMovimento", Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO") ?? default(DateTime)));

                    cheque = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Cheque>(this.Sessao, criteria, (int)DAO.TiposProxiesUnproxy.UnproxyUmPonto);
                    jaExiste = cheque != null;
                }
            }

            // The old document numbers are taken before the fields are overwritten. The checks at
            // the end use them to queue the customer who no longer appears on the cheque.
            string cpfCnpjResponsavelAntigo = cheque?.CPF_CNPJ_Responsavel;
            string cpfCnpjTitularAntigo = cheque?.CPF_CNPJ_Titular;

            // Nesse caso o cheque é baixa
            if (!jaExiste && tipo == TiposOperacaoReplicacao.Excluir)
                return;

            // Caso não exista
            if (!jaExiste && tipo == TiposOperacaoReplicacao.Alterar)
                tipo = TiposOperacaoReplicacao.Inserir;

            // A positive RECIBO_PAG_CHEQUE_ID marks the source row as tied to a payment receipt.
            // Such a row is never inserted here, and it decides between deleting the cheque and
            // marking it Devolvido.
            bool devePrecisaTornarACriar = dadosPF != null && Replicador.Field<int?>(dadosPF, "RECIBO_PAG_CHEQUE_ID") > 0;
            // A cheque is settled when its loaded DetalhePagamentoCheque has a positive id.
            bool chequeTemBaixa = jaExiste && cheque.DetalhePagamentoCheque != null && cheque.DetalhePagamentoCheque.Id > 0;

            // Caso seja para excluir o registro
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                // A settled cheque is set to Desativado and updated instead of being deleted, so
                // the row that its payment detail points to remains.
                if (chequeTemBaixa)
                {
                    cheque.Situacao = SituacoesCheque.Desativado;
                    this.Sessao.Update(cheque);
                }
                else
                {
                    this.Sessao.Delete(cheque);
                }
            }
            else
            {
                // A receipt-linked row that has no local cheque is skipped entirely, without a
                // flush or a customer refresh.
                if (devePrecisaTornarACriar && !jaExiste)
                    return;

                // A receipt-linked cheque that exists but is not settled is deleted. A settled one
                // falls through to the update below and gets the status Devolvido.
                if (devePrecisaTornarACriar && !chequeTemBaixa)
                {
                    this.Sessao.Delete(cheque);
                }
                else
                {
                    // Caso não exista
                    cheque = cheque ?? new Cheque();

                    cheque.Agencia = Replicador.Field<string>(dadosPF, "NUM_AGENCIA");
                    cheque.ContaCorrente = Replicador.Field<string>(dadosPF, "NUM_CONTA_CORRENTE");
                    cheque.NumeroCheque = Replicador.Field<string>(dadosPF, "NUM_CHEQUE");
                    // Plain Field<T> reads are used below. On an insert or update, dadosPF must be
                    // present, since the null row is only tolerated on the paths that end above.
                    cheque.CPF_CNPJ_Titular = Replicador.Field<string>(dadosPF, "NUM_CPF_CNPJ");            
                    cheque.NomeTitular = Replicador.Field<string>(dadosPF, "NOM_TITULAR");
                    cheque.Observacao = Replicador.Field<string>(dadosPF, "OBS");
                    cheque.CMC7 = Replicador.Field<string>(dadosPF, "CMC7");
                    cheque.Valor = (double)Replicador.Field<decimal>(dadosPF, "VAL_CHEQUE");
                    cheque.IdEmpresa = Replicador.Field<int>(dadosPF, "EMPRESA_ID"); // Não precisa dar erro se nulo pois o campo é NOT NULL para todos
                    cheque.Turno = Replicador.Field<short>(dadosPF, "TURNO_ID"); // Não precisa dar erro se nulo pois o campo é NOT NULL para todos
                    cheque.SiglaEmpresa = Replicador.Field<string>(dadosPF, "SIGLA");
                    cheque.PFWinId = Replicador.Field<int>(dadosPF, "CHEQUE_PRE_AVISTA_ID"); // Não precisa dar erro se nulo pois o campo é NOT NULL para todos

                    // The responsible document is stored only when it differs from the holder's.
                    // Example: holder "123" and responsible "123" leave CPF_CNPJ_Responsavel null,
                    // while "456" is stored.
                    if (cheque.CPF_CNPJ_Titular != Replicador.Field<string>(dadosPF, "NUM_CPF_CNPJ_RESPONSAVEL"))
                        cheque.CPF_CNPJ_Responsavel = Replicador.Field<string>(dadosPF, "NUM_CPF_CNPJ_RESPONSAVEL");
                    else
                        cheque.CPF_CNPJ_Responsavel = null;

                    // A missing deposit date becomes default(DateTime), i.e. DateTime.MinValue,
                    // not null.
                    cheque.DataDeposito = Replicador.Field<DateTime?>(dadosPF, "DAT_DEPOSITO") ?? default(DateTime);

                    bool existeObjeto = false;
                    if (Replicador.Field<int?>(dadosPF, "BANCO_ID") > 0)
                    {
                        ICriteria criteriaBanco = this.Sessao.CreateCriteria<Banco>();
                        criteriaBanco.Add(F.IdEq(Replicador.Field<int?>(dadosPF, "BANCO_ID")));
                        Banco itemBanco = criteriaBanco.UniqueResult<Banco>();
                        existeObjeto = itemBanco != null;
                    }

                    if (existeObjeto)
                    {
                        // The association is replaced by an id-only Banco reference only when the
                        // id changes. A matching existing reference is left as it is.
                        if (cheque.Banco == null || cheque.Banco.Id != (Replicador.Field<int?>(dadosPF, "BANCO_ID") ?? 0))
                        {
                            cheque.Banco = new Banco() { Id = Replicador.Field<int?>(dadosPF, "BANCO_ID") ?? 0 };
                        }
                    }
                    else
                    {
                        cheque.Banco = null;
                    }

                    cheque.DataMovimento = Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO") ?? default(DateTime);

                    // Every insert or update writes the status again: Devolvido for receipt-linked
                    // rows and EmAberto otherwise. This also turns a Desativado cheque back to
                    // EmAberto.
                    cheque.Situacao = devePrecisaTornarACriar ? SituacoesCheque.Devolvido : SituacoesCheque.EmAberto;

                    short? numeroPDV = Replicador.Field<short?>(dadosPF, "PDV_ID");
                    // The PDV number is assigned only when positive; otherwise the existing value,
                    // or the default on a new cheque, stays.
                    if (numeroPDV > 0)
                        cheque.NumeroPDV = (short)numeroPDV;

                    if (jaExiste)
                        this.Sessao.Update(cheque);
                    else
                        this.Sessao.Save(cheque);
                }
            }

            // The flush comes before the customer lookups so that the changes are already in the
            // database when those lookups run.
            this.Sessao.Flush();

            //Verificar se alteração do CPF ou CNPJ deve ser revalidada
            if (!Replicador.ProcessandoReplicacaoInicial)
            {
                // At most one current customer is queued: the responsible person if one is found,
                // otherwise the holder. The Contains check keeps the shared list free of duplicate
                // ids.
                Cliente clienteAlterado = null;
                if (!Util.IsNullOrTrimEmpty(cheque.CPF_CNPJ_Responsavel))
                    clienteAlterado = ClienteNegocio.RecuperarPorCPF_CNPJ(cheque.CPF_CNPJ_Responsavel, true);

                if (clienteAlterado == null && !Util.IsNullOrTrimEmpty(cheque.CPF_CNPJ_Titular))
                    clienteAlterado = ClienteNegocio.RecuperarPorCPF_CNPJ(cheque.CPF_CNPJ_Titular, true);

                if (clienteAlterado != null && clienteAlterado.Id > 0 && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteAlterado.Id))
                    Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteAlterado.Id);


                // At most one previous customer is queued. The responsible person is tried first,
                // and only when that document was cleared or changed; the old holder is tried
                // otherwise. After a delete the in-memory cheque still holds its values, so no old
                // customer is found there.
                Cliente clienteAntigo = null;
                if (!Util.IsNullOrTrimEmpty(cpfCnpjResponsavelAntigo) && (Util.IsNullOrTrimEmpty(cheque.CPF_CNPJ_Responsavel) || cpfCnpjResponsavelAntigo != cheque.CPF_CNPJ_Responsavel))
                    clienteAntigo = ClienteNegocio.RecuperarPorCPF_CNPJ(cpfCnpjResponsavelAntigo, true);

                if (clienteAntigo == null && !Util.IsNullOrTrimEmpty(cpfCnpjTitularAntigo) && (Util.IsNullOrTrimEmpty(cheque.CPF_CNPJ_Titular) || cpfCnpjTitularAntigo != cheque.CPF_CNPJ_Titular))
                    clienteAntigo = ClienteNegocio.RecuperarPorCPF_CNPJ(cpfCnpjTitularAntigo, true);

                if (clienteAntigo != null && clienteAntigo.Id > 0 && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteAntigo.Id))
                    Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteAntigo.Id);
            }

        }

        /// <summary>
        /// Processa os dados dos Cheques Devolvidos
        /// </summary>
        /// <param name="dadosPF">Linha do dataset do Firebird</param>
        /// <param name="id">Id do registro no Firebird</param>
        /// <param name="tipo">Tipo da alteração</param>
        private void processarChequeDevolvido(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = this.Sessao.CreateCriteria<ChequeDevolvido>();
            // Same "company|source id" key as for cheques, for example "3|880", but no fallback
            // search by another id.
            string[] identificadores = id.Split('|');

            criteria.Add(F.Eq("IdEmpresa", Util.ToInt32(identificadores[0])));
            criteria.Add(F.Eq("PFWinId", Util.ToInt32(identificadores[1])));

            ChequeDevolvido chequeDevolvido = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<ChequeDevolvido>(this.Sessao, criteria, (int)DAO.TiposProxiesUnproxy.UnproxyUmPonto);

            bool jaExiste = chequeDevolvido != null;

            // Taken before the overwrite so that customers removed from the returned cheque can
            // still be queued for recalculation.
            string cpfCnpjResponsavelAntigo = chequeDevolvido?.NumeroCPFCNPJResponsavel;
            string cpfCnpjTitularAntigo = chequeDevolvido?.NumeroCPFCNPJTitular;

            // Caso não exista nem no Caixa->Não precisa excluir
            if (!jaExiste && tipo == TiposOperacaoReplicacao.Excluir)
                return;

            // Caso não exista
            if (!jaExiste && tipo == TiposOperacaoReplicacao.Alterar)
                tipo = TiposOperacaoReplicacao.Inserir;

            // Caso seja devido à emissão de crédito retroativo->Não precisa processar o inserir/alterar
            if (!jaExiste && (tipo != TiposOperacaoReplicacao.Excluir && (Replicador.Field<int?>(dadosPF, "RECIBO_PAG_CHEQUE_ID") ?? 0) > 0))
                return;

            // Caso seja para excluir o registro ou seja devido à emissão de crédito retroativo E REALMENTE EXISTA NO CAIXA->Precisa excluir
            if (jaExiste && (tipo == TiposOperacaoReplicacao.Excluir || (Replicador.Field<int?>(dadosPF, "RECIBO_PAG_CHEQUE_ID") ?? 0) > 0))
            {
                this.Sessao.Delete(chequeDevolvido);
                jaExiste = false;
            }
            else
            {
                // Caso não exista
                chequeDevolvido = chequeDevolvido ?? new ChequeDevolvido();

                chequeDevolvido.Agencia = Replicador.Field<string>(dadosPF, "NUM_AGENCIA");
                chequeDevolvido.ContaCorrente = Replicador.Field<string>(dadosPF, "NUM_CONTA_CORRENTE");
                chequeDevolvido.NumeroCheque = Replicador.Field<string>(dadosPF, "NUM_CHEQUE");
                chequeDevolvido.NumeroCPFCNPJTitular = Replicador.Field<string>(dadosPF, "NUM_CPF_CNPJ");            
                chequeDevolvido.NomeTitular = Replicador.Field<string>(dadosPF, "NOM_TITULAR");
                chequeDevolvido.Observacao = Replicador.Field<string>(dadosPF, "OBSERVACOES");
                chequeDevolvido.Valor = (double)Replicador.Field<decimal>(dadosPF, "VAL_CHEQUE");
                chequeDevolvido.MensagemOperador = Replicador.Field<string>(dadosPF, "MSG_OPERADOR");
                // The local deposit date comes from DAT_DEBITO, with default(DateTime) when it is
                // null.
                chequeDevolvido.DataDeposito = Replicador.Field<DateTime?>(dadosPF, "DAT_DEBITO") ?? default(DateTime);

                bool existeObjeto = false;
                // As for cheques, the bank is linked by an id-only reference only if that Banco
                // exists locally; otherwise the link is cleared.
                if ((Replicador.Field<int?>(dadosPF, "BANCO_ID") ?? 0) > 0)
                {
                    ICriteria criteriaBanco = this.Sessao.CreateCriteria<Banco>();
                    criteriaBanco.Add(F.IdEq(Replicador.Field<int>(dadosPF, "BANCO_ID")));
                    Banco itemBanco = criteriaBanco.UniqueResult<Banco>();
                    existeObjeto = itemBanco != null;
                }

                if (existeObjeto)
                {
                    chequeDevolvido.Banco = new Banco() { Id = Replicador.Field<int>(dadosPF, "BANCO_ID") };
                }
                else
                {
                    chequeDevolvido.Banco = null;
                }

                // Return reasons are linked by id only, without checking that an Alineas row
                // exists, and are cleared when ALINEAS_ID is null.
                chequeDevolvido.Alineas = Replicador.Field<int?>(dadosPF, "ALINEAS_ID") != null ? new Alineas() { Id = Replicador.Field<int>(dadosPF, "ALINEAS_ID") } : null;

                chequeDevolvido.SiglaEmpresa = Replicador.Field<string>(dadosPF, "SIGLA") == null ? null : Replicador.Field<string>(dadosPF, "SIGLA");
                chequeDevolvido.IdEmpresa = Replicador.Field<int>(dadosPF, "EMPRESA_ID"); // Não precisa dar erro se nulo pois o campo é NOT NULL para todos
                // The turn stays nullable here, unlike Cheque.Turno, so a null TURNO_ID is stored
                // as null.
                chequeDevolvido.Turno = Replicador.Field<short?>(dadosPF, "TURNO_ID") == null ? (int?)null : Replicador.Field<short?>(dadosPF, "TURNO_ID");
                chequeDevolvido.PFWinId = Replicador.Field<int>(dadosPF, "CHEQUE_SEMFUNDO_ID"); // Não precisa dar erro se nulo pois o campo é NOT NULL para todos

                // Same rule as for cheques: the responsible document and name are kept only when
                // the document differs from the holder's.
                if (chequeDevolvido.NumeroCPFCNPJTitular != Replicador.Field<string>(dadosPF, "NUM_CPF_CNPJ_RESPONSAVEL"))
                {
                    chequeDevolvido.NumeroCPFCNPJResponsavel = Replicador.Field<string>(dadosPF, "NUM_CPF_CNPJ_RESPONSAVEL") == null ? null : Replicador.Field<string>(dadosPF, "NUM_CPF_CNPJ_RESPONSAVEL");
                    chequeDevolvido.NomeResponsavel = Replicador.Field<string>(dadosPF, "NOME") == null ? null : Replicador.Field<string>(dadosPF, "NOME");

                }
                else
                {
                    chequeDevolvido.NumeroCPFCNPJResponsavel = null;
                    chequeDevolvido.NomeResponsavel = null;
                }

                if (jaExiste)
                    this.Sessao.Update(chequeDevolvido);
                else
                    this.Sessao.Save(chequeDevolvido);
            }

            this.Sessao.Flush();

            //Verificar se alteração do CPF ou CNPJ deve ser revalidada
            if (!Replicador.ProcessandoReplicacaoInicial)
            {
                // Unlike processarCheque, the responsible customer and the holder customer are
                // each looked up and queued on their own, so both can be added.
                Cliente clienteAlterado = null;
                if (!Util.IsNullOrTrimEmpty(chequeDevolvido.NumeroCPFCNPJResponsavel))
                {
                    clienteAlterado = ClienteNegocio.RecuperarPorCPF_CNPJ(chequeDevolvido.NumeroCPFCNPJResponsavel, true);
                    if (clienteAlterado != null && clienteAlterado.Id > 0 && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteAlterado.Id))
                        Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteAlterado.Id);
                }
                if (!Util.IsNullOrTrimEmpty(chequeDevolvido.NumeroCPFCNPJTitular))
                {
                    clienteAlterado = ClienteNegocio.RecuperarPorCPF_CNPJ(chequeDevolvido.NumeroCPFCNPJTitular, true);
                    if (clienteAlterado != null && clienteAlterado.Id > 0 && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteAlterado.Id))
                        Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteAlterado.Id);
                }


                // Each previous document that was cleared or changed queues its customer. Example:
                // the holder changes from "111" to "222"; the customer for "222" is queued above
                // and the customer for "111" here.
                Cliente clienteAntigo = null;
                if (!Util.IsNullOrTrimEmpty(cpfCnpjResponsavelAntigo) && (Util.IsNullOrTrimEmpty(chequeDevolvido.NumeroCPFCNPJResponsavel) || chequeDevolvido.NumeroCPFCNPJResponsavel != cpfCnpjResponsavelAntigo))
                {
                    clienteAntigo = ClienteNegocio.RecuperarPorCPF_CNPJ(cpfCnpjResponsavelAntigo, true);
                    if (clienteAntigo != null && clienteAntigo.Id > 0 && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteAntigo.Id))
                        Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteAntigo.Id);
                }
                if (!Util.IsNullOrTrimEmpty(cpfCnpjTitularAntigo) && (Util.IsNullOrTrimEmpty(chequeDevolvido.NumeroCPFCNPJTitular) || chequeDevolvido.NumeroCPFCNPJTitular != cpfCnpjTitularAntigo))
                {
                    clienteAntigo = ClienteNegocio.RecuperarPorCPF_CNPJ(cpfCnpjTitularAntigo, true);
                    if (clienteAntigo != null && clienteAntigo.Id > 0 && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteAntigo.Id))
                        Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteAntigo.Id);
                }
            }
        }

        /// <summary>
        /// Processa os dados de alineas
        /// </summary>
        /// <param name="dadosPF">Linha do dataset do Firebird</param>
        /// <param name="id">Id do registro no Firebird</param>
        /// <param name="tipo">Tipo da alteração</param>
        private void processarAlineas(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // Return reasons are matched by primary key from the id string, as banks are.
            ICriteria criteria = this.Sessao.CreateCriteria<Alineas>();
            criteria.Add(F.IdEq(id));

            Alineas alineas = criteria.UniqueResult<Alineas>();

            bool jaExiste = alineas != null;

            // Caso seja para excluir o registro
            if (jaExiste && tipo == TiposOperacaoReplicacao.Excluir)
            {
                this.Sessao.Delete(alineas);
                this.Sessao.Flush();
                return;
            }
            if (tipo == TiposOperacaoReplicacao.Excluir)
                return;

            // Caso não exista
            alineas = alineas ?? new Alineas();

            // Fields come from dadosPF, and the key is set from ALINEAS_ID.
            alineas.Id = Replicador.Field<int>(dadosPF, "ALINEAS_ID");
            alineas.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");

            // Update is used only for an existing record with Alterar. Every other case reaching
            // here calls Save.
            if (jaExiste && tipo == TiposOperacaoReplicacao.Alterar)
                this.Sessao.Update(alineas);
            else
                this.Sessao.Save(alineas);

            this.Sessao.Flush();
        }

        #endregion
    }
}
