/*
 * Applies replicated rows onto the local NHibernate session and loads local data to be sent on,
 * all through the shared Sessao. For cards, magnetic cards, addresses, cities, countries, phones
 * and e-mails, each processar method looks the entity up by id. On an Excluir operation it deletes
 * the entity if one is found; otherwise it loads or creates the entity, copies the DataRow columns
 * onto it, and then saves or updates it. Every processar method ends with Sessao.Flush.
 * ObterInstrucoes turns replication tasks into one criteria per table. ObterDados runs those
 * criteria and groups the loaded objects by table name.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        /// <summary>
        /// Looks the card up by the id parameter, and whether it was found drives every later
        /// branch. A missing card makes an Excluir a no-op and any other operation an insert. The
        /// supplier check can call replicarItemAvulsoDeRetaguardaParaCaixa in the middle of the
        /// copy, before this card is saved.
        /// </summary>
        private void processarCartao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria cr = Sessao.CreateCriteria<Cartao>();
            cr.Add(Restrictions.IdEq(id));
            // UniqueResult yields null when no row matches, and that null is what marks the record
            // as new.
            var par = cr.UniqueResult<Cartao>();

            bool novoRegistro = par == null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                //Se não existe no Caixa Fácil, ignora exclusão
                if (!novoRegistro)
                    Sessao.Delete(par);
            }
            else
            {
                //Se cadastro existe, carrega. Se não existe, gera PK.
                par = (par ?? new Cartao());

                // The key is taken from the row's CARTAO_ID, not from the id parameter, so a found
                // card has its Id reassigned from the row.
                par.Id = Replicador.Field<int>(dadosPF, "CARTAO_ID");
                par.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                // Comparing a short? with 1 gives true only for 1, so both a null column and 0
                // become false; the same holds for every SN_ flag below.
                par.LiberaDataDeposito = Replicador.Field<short?>(dadosPF, "SN_LIBERA_DAT") == 1;
                par.ContraVale = Replicador.Field<short?>(dadosPF, "SN_CONTRA_VALE") == 1;
                // Only the key is set on a new ContaCorrente, so the card references the account
                // by Id without loading it.
                par.ContaCorrente = new ContaCorrente() { Id = Replicador.Field<int>(dadosPF, "CONTA_CORRENTE_ID") };
                par.NumeroDiasReceber = Replicador.Field<int?>(dadosPF, "NUM_DIAS_RECEBER");
                // The nullable cast keeps null as null, so a missing rate stays null instead of
                // becoming 0.
                par.PercentualTaxaAdministradora = (double?)Replicador.Field<decimal?>(dadosPF, "PER_TAXA_ADM");
                par.ValorCustoOperacao = (double?)Replicador.Field<decimal?>(dadosPF, "VAL_CUSTO_OPERACAO");
                par.Ativo = Replicador.Field<short?>(dadosPF, "SN_ATIVO") == 1;
                // A null PESSOA_ID becomes 0, and 0 skips the supplier lookup below entirely.
                par.IdFornecedorRedeAdministradora = Replicador.Field<int?>(dadosPF, "PESSOA_ID").GetValueOrDefault();

                // Não estava sendo setada a rede administradora do cartão, o que gerava um erro ao replicar a venda para o caixa
                // pois a rede administradora vinha do pfwin nula.

                if (par.IdFornecedorRedeAdministradora > 0)
                {
                    // The criteria variable is reused for the supplier lookup so that the same
                    // query can be run again after the replication attempt.
                    cr = Sessao.CreateCriteria<Fornecedor>();
                    cr.Add(Restrictions.IdEq(par.IdFornecedorRedeAdministradora));
                    var forn = cr.UniqueResult<Fornecedor>();

                    if (forn == null)
                    {
                        //Tenta fazer a replicação do fornecedor
                        replicarItemAvulsoDeRetaguardaParaCaixa("PESSOA", par.IdFornecedorRedeAdministradora.ToString());
                        // The query is rerun after replicating the PESSOA row by the supplier's
                        // id. If the supplier is still missing, the error is only logged, and the
                        // card is still saved with that supplier id.
                        forn = cr.UniqueResult<Fornecedor>();
                        if (forn == null)
                        {
                            //Após replicar e continuar nulo, gera erro
                            Util.GerarLog(TiposLog.ReplicadorVendas, "ERRO: O cartão ID = " + id + " está vinculado ao fornecedor " + par.IdFornecedorRedeAdministradora.ToString() + ", que não foi encontrado no PFWin");
                        }
                    }
                }

                // A TEF manager reference is built only when the column is non-null; a null column
                // clears any existing reference.
                par.GerenciadorTEF = Replicador.Field<int?>(dadosPF, "GERENCIADOR_TEF_ID") != null
                    ? new GerenciadorTEF()
                    {
                        Id = Replicador.Field<int>(dadosPF, "GERENCIADOR_TEF_ID")
                    }
                    : null;

                // A base de dados do pfwin pode ser de versão que não tem o mesmo layout da tabela do cartao.
                // por isso a conversão dos dados de Banco e Rede administradora é feito assim,
                // comparando o tipo do campo antes de converter.
                object temp = Replicador.Field<object>(dadosPF, "REDE_ADMINISTRADORA_ID");

                // An unboxed value must match its exact type, so a boxed Int16 is unboxed as short
                // and then widened. For example, a boxed short 3 goes through the first branch,
                // because (int)temp on it would throw InvalidCastException. Any other boxed type
                // is unboxed as int.
                if (temp == null)            
                    par.RedeAdministradoraId = null;
                else if (temp is System.Int16)
                    par.RedeAdministradoraId = (short)temp;
                else par.RedeAdministradoraId = (int)temp;

                // nameof(Cartao).ToUpper() gives "CARTAO", so this checks whether the PFWin CARTAO
                // table has a BANDEIRA_CARTAO_ID column. When it does, the value is read from the
                // row under the aliased name BANDEIRA_CARTAO_ID_TBL_CARTAO.
                if (SQLUtil.VerificarExistenciaCampoTabelaPFWin(nameof(Cartao).ToUpper(), "BANDEIRA_CARTAO_ID"))
                {
                    par.BandeiraCartaoId = Replicador.Field<int?>(dadosPF, "BANDEIRA_CARTAO_ID_TBL_CARTAO");
                }
                else
                {
                    // When that column is absent, the row's BANDEIRA_CARTAO_ID may arrive as Int16
                    // or Int32, so the same unboxing by type as for the network id applies.
                    temp = Replicador.Field<object>(dadosPF, "BANDEIRA_CARTAO_ID");

                    if (temp == null)
                        par.BandeiraCartaoId = null;
                    else if (temp is System.Int16)
                        par.BandeiraCartaoId = (short)temp;
                    else par.BandeiraCartaoId = (int)temp;
                }

                string tipoOp;
                // Uses the same column-existence switch as the card brand: the aliased
                // TIPO_OPERACAO_TABELA_CARTAO is read when the CARTAO table has TIPO_OPERACAO, and
                // plain TIPO_OPERACAO otherwise.
                if (SQLUtil.VerificarExistenciaCampoTabelaPFWin(nameof(Cartao).ToUpper(), "TIPO_OPERACAO"))
                    tipoOp = Replicador.Field<string>(dadosPF, "TIPO_OPERACAO_TABELA_CARTAO");
                else
                    tipoOp = Replicador.Field<string>(dadosPF, "TIPO_OPERACAO");

                // A blank value, as judged by IsNullOrTrimEmpty, maps to Nenhum. A value that
                // reads "C" after upper-casing and trimming maps to Credito, and any other text
                // maps to Debito. For example, " c " gives Credito, "D" gives Debito and "X" also
                // gives Debito.
                par.TipoOperacao = !tipoOp.IsNullOrTrimEmpty() ? tipoOp.ToUpper().Trim() == "C" ? TiposCartao.Credito : TiposCartao.Debito : TiposCartao.Nenhum;
                par.Bins = Replicador.Field<string>(dadosPF, "BINS");
                par.PermitirTrocoCartaoFrete = Replicador.Field<short?>(dadosPF, "SN_PERMITIR_TROCO_CARTAO_FRETE") == 1;
                // A missing PRAZO_ID or lot grace period is stored as 0 rather than null.
                par.IdPrazo = Replicador.Field<int?>(dadosPF, "PRAZO_ID") ?? 0;
                par.NumeroDiasCarenciaVencimentoLote = Replicador.Field<int?>(dadosPF, "NUM_DIAS_CARENCIA_VENC_LOTE") ?? 0;
                // Somente dava update na tabela se fosse um novo registro.
                // Ao marcar a opção 'data de vencimento a partir do vencimento do lote',
                // não dava update na tabela do caixa, atualizava somente o PFWin.

                if (Replicador.Field<short?>(dadosPF, "TIPO_CALCULO_DAT_DEPOSITO") == 2)
                    par.TipoCalculoDataDeposito = TiposCalculoDataDepositoCartao.TaxaPorOperação;
                else
                    par.TipoCalculoDataDeposito = TiposCalculoDataDepositoCartao.DataRecebimento;

                // A new entity is inserted with Save and a loaded one goes through Update, both in
                // the shared session.
                if (novoRegistro)
                    Sessao.Save(par);
                else
                    Sessao.Update(par);
            }

            // The flush runs in every path, including a delete and an Excluir for a card that was
            // not found.
            Sessao.Flush();
        }

        /// <summary>
        /// Follows the same lookup, delete-or-upsert and flush sequence as processarCartao. It only
        /// copies the owner, the card number and the discount percentage.
        /// </summary>
        private void processarCartaoMagnetico(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria cr = Sessao.CreateCriteria<CartaoMagnetico>();
            cr.Add(Restrictions.IdEq(id));
            var par = cr.UniqueResult<CartaoMagnetico>();

            bool novoRegistro = par == null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                //Se não existe no Caixa Fácil, ignora exclusão
                if (!novoRegistro)
                    Sessao.Delete(par);
            }
            else
            {
                //Se cadastro existe, carrega. Se não existe, gera PK.
                par = (par ?? new CartaoMagnetico());

                par.Id = Replicador.Field<int>(dadosPF, "CARTAO_MAGNETICO_ID");
                // The owner is referenced by key only, and only when PESSOA_ID is non-null;
                // otherwise it is cleared.
                par.Pessoa = Replicador.Field<int?>(dadosPF, "PESSOA_ID") != null
                    ? new Pessoa()
                    {
                        Id = Replicador.Field<int>(dadosPF, "PESSOA_ID")
                    }
                    : null;

                par.NumeroCartao = Replicador.Field<string>(dadosPF, "NUM_CARTAO");
                // A null percentage becomes 0 before the decimal is converted to double, so this
                // property is never null.
                par.PercentualDescontoAcrescimo = (double)(Replicador.Field<decimal?>(dadosPF, "PER_DESC_ACRES") ?? 0);


                if (novoRegistro)
                    Sessao.Save(par);
                else
                    Sessao.Update(par);
            }


            Sessao.Flush();
        }

        /// <summary>
        /// Follows the same upsert pattern as the other processar methods. The city is the one
        /// reference that is looked up and must exist, and a bad CIDADE_ID aborts the call before
        /// Save and Flush.
        /// </summary>
        private void processarEndereco(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria cr = Sessao.CreateCriteria<Endereco>();
            cr.Add(Restrictions.IdEq(id));
            var end = cr.UniqueResult<Endereco>();

            bool novoRegistro = end == null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                //Se não existe no Caixa Fácil, ignora exclusão
                if (!novoRegistro)
                    Sessao.Delete(end);
            }
            else
            {
                //Se cadastro existe, carrega. Se não existe, gera PK.
                end = (end ?? new Endereco());

                end.Id = Replicador.Field<int>(dadosPF, "ENDERECO_ID");
                end.Pessoa = Replicador.Field<int?>(dadosPF, "PESSOA_ID") != null
                        ? new Pessoa()
                        {
                            Id = Replicador.Field<int>(dadosPF, "PESSOA_ID")
                        }
                        : null;
                end.Logradouro = Replicador.Field<string>(dadosPF, "ENDERECO");
                end.Bairro = Replicador.Field<string>(dadosPF, "BAIRRO");
                // A null CEP is stored as 0.
                end.CEP = Replicador.Field<int?>(dadosPF, "CEP") ?? 0;
                end.CaixaPostal = Replicador.Field<string>(dadosPF, "CX_POSTAL");
                end.EMail = Replicador.Field<string>(dadosPF, "EMAIL");
                end.TipoEndereco = Replicador.Field<string>(dadosPF, "TIPO_ENDERECO");
                end.Contato = Replicador.Field<string>(dadosPF, "CONTATO");
                end.Numero = Replicador.Field<string>(dadosPF, "NUMERO");
                end.Complemento = Replicador.Field<string>(dadosPF, "COMPLEMENTO");

                // A null or non-positive CIDADE_ID clears the city. For example, 0 or -1 both give
                // a null Cidade.
                int cidadeId = Replicador.Field<int?>(dadosPF, "CIDADE_ID") ?? 0;
                if (cidadeId <= 0)
                    end.Cidade = null;
                else
                {
                    // The city is queried through Sistema.Sessao, not through this class's Sessao.
                    Cidade cidade = Sistema.Sessao.CreateCriteria<Cidade>()
                        .Add(Restrictions.IdEq(cidadeId)).UniqueResult<Cidade>();

                    // A missing city throws instead of only logging as the card supplier check
                    // does, so this address is neither saved nor flushed here. The message carries
                    // the row's ENDERECO_ID.
                    if (cidade == null)
                        throw new Exception(string.Format("Conteúdo inválido no campo CIDADE_ID da tabela ENDERECO do PFWin " +
                            "(referente ao ENDERECO_ID = {0}). Favor acertar o conteúdo desse campo e depois refazer a replicação inicial.", end.Id));
                    else
                        end.Cidade = cidade;
                }
                // Unlike the city, the country is only referenced by key and is not checked for
                // existence.
                end.Pais = Replicador.Field<int?>(dadosPF, "PAIS_ID") != null
                    ? new Pais()
                    {
                        Id = Replicador.Field<int>(dadosPF, "PAIS_ID")
                    }
                    : null;

                if (novoRegistro)
                    Sessao.Save(end);
                else
                    Sessao.Update(end);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Upserts a city. Its country reference is dropped for non-positive ids as well as for
        /// null ones.
        /// </summary>
        private void processarCidade(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria cr = Sessao.CreateCriteria<Cidade>();
            cr.Add(Restrictions.IdEq(id));
            var cid = cr.UniqueResult<Cidade>();

            bool novoRegistro = cid == null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                //Se não existe no Caixa Fácil, ignora exclusão
                if (!novoRegistro)
                    Sessao.Delete(cid);
            }
            else
            {
                //Se cadastro existe, carrega. Se não existe, gera PK.
                cid = (cid ?? new Cidade());

                cid.Id = Replicador.Field<int>(dadosPF, "CIDADE_ID");
                cid.Nome = Replicador.Field<string>(dadosPF, "NOME");
                cid.UF = Replicador.Field<string>(dadosPF, "UF");
                cid.Codigo = Replicador.Field<int?>(dadosPF, "COD_CIDADE") ?? 0;
                var paisid = Replicador.Field<int?>(dadosPF, "PAIS_ID");
                // Both null and values of 0 or less leave Pais null. For example, PAIS_ID 0 gives
                // no country, while in processarEndereco a 0 would become a reference with Id 0.
                cid.Pais = (paisid == null || paisid <= 0)
                    ? null
                    : new Pais()
                    {
                        Id = Replicador.Field<int>(dadosPF, "PAIS_ID")
                    };

                if (novoRegistro)
                    Sessao.Save(cid);
                else
                    Sessao.Update(cid);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// The simplest upsert in this class: only the key and the name are copied.
        /// </summary>
        private void processarPais(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria cr = Sessao.CreateCriteria<Pais>();
            cr.Add(Restrictions.IdEq(id));
            var pa = cr.UniqueResult<Pais>();

            bool novoRegistro = pa == null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                //Se não existe no Caixa Fácil, ignora exclusão
                if (!novoRegistro)
                    Sessao.Delete(pa);
            }
            else
            {
                //Se cadastro existe, carrega. Se não existe, gera PK.
                pa = (pa ?? new Pais());

                // As in the other methods, the key comes from the row, not from the id parameter.
                pa.Id = Replicador.Field<int>(dadosPF, "PAIS_ID");
                pa.Nome = Replicador.Field<string>(dadosPF, "NOME");

                if (novoRegistro)
                    Sessao.Save(pa);
                else
                    Sessao.Update(pa);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Upserts a phone entry under the same lookup, delete and flush rules as the other
        /// processar methods.
        /// </summary>
        private void processarTelefone(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria cr = Sessao.CreateCriteria<Telefone>();
            cr.Add(Restrictions.IdEq(id));
            var tel = cr.UniqueResult<Telefone>();

            bool novoRegistro = tel == null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                //Se não existe no Caixa Fácil, ignora exclusão
                if (!novoRegistro)
                    Sessao.Delete(tel);
            }
            else
            {
                //Se cadastro existe, carrega. Se não existe, gera PK.
                tel = (tel ?? new Telefone());

                tel.Id = Replicador.Field<int>(dadosPF, "FONE_ID");
                tel.Pessoa = Replicador.Field<int?>(dadosPF, "PESSOA_ID") != null
                    ? new Pessoa()
                    {
                        Id = Replicador.Field<int>(dadosPF, "PESSOA_ID")
                    }
                    : null;
                // A null TIPO_TELEFONE is stored as 0.
                tel.TipoTelefone = (Replicador.Field<int?>(dadosPF, "TIPO_TELEFONE")) != null ? Replicador.Field<int>(dadosPF, "TIPO_TELEFONE") : 0;
                tel.NumeroTelefone = Replicador.Field<string>(dadosPF, "NUM_TELEFONE");
                tel.Observacao = Replicador.Field<string>(dadosPF, "OBSERVACAO");

                if (novoRegistro)
                    Sessao.Save(tel);
                else
                    Sessao.Update(tel);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Upserts an e-mail entry, including four usage flags read from S/N text columns rather
        /// than numeric flags.
        /// </summary>
        private void processarEmail(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria cr = Sessao.CreateCriteria<Email>();
            cr.Add(Restrictions.IdEq(id));
            var mail = cr.UniqueResult<Email>();

            bool novoRegistro = mail == null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                //Se não existe no Caixa Fácil, ignora exclusão
                if (!novoRegistro)
                    Sessao.Delete(mail);
            }
            else
            {
                //Se cadastro existe, carrega. Se não existe, gera PK.
                mail = (mail ?? new Email());

                mail.Id = Replicador.Field<int>(dadosPF, "EMAIL_ID");
                mail.Pessoa = Replicador.Field<int?>(dadosPF, "PESSOA_ID") != null
                    ? new Pessoa()
                    {
                        Id = Replicador.Field<int>(dadosPF, "PESSOA_ID")
                    }
                    : null;
                mail.EnderecoEmail = Replicador.Field<string>(dadosPF, "EMAIL");
                mail.Observacao = Replicador.Field<string>(dadosPF, "OBSERVACAO");

                // The null test runs first so that ToUpper is never called on null. Only "S",
                // after trimming and in either case, gives true. For example, " s " gives true,
                // while "N" or null gives false.
                mail.EmailUsadoParaEnvioNFe = Replicador.Field<string>(dadosPF, "SN_NFE") != null && Replicador.Field<string>(dadosPF, "SN_NFE").ToUpper().Trim() == "S";
                mail.EmailUsadoParaEnvioBoleto = Replicador.Field<string>(dadosPF, "SN_BOLETO") != null && Replicador.Field<string>(dadosPF, "SN_BOLETO").ToUpper().Trim() == "S";
                mail.EmailUsadoParaEnvioFechamento = Replicador.Field<string>(dadosPF, "SN_FECHAMENTO") != null && Replicador.Field<string>(dadosPF, "SN_FECHAMENTO").ToUpper().Trim() == "S";
                mail.EmailUsadoParaEnvioCupomFiscal = Replicador.Field<string>(dadosPF, "SN_CUPOM_FISCAL") != null && Replicador.Field<string>(dadosPF, "SN_CUPOM_FISCAL").ToUpper().Trim() == "S";

                if (novoRegistro)
                    Sessao.Save(mail);
                else
                    Sessao.Update(mail);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Passes its arguments straight to Replicador.RegistrarAviso and returns that result
        /// unchanged.
        /// </summary>
        private TipoInconsistenciaReplicacao registrarAviso(string campo, bool existe, TiposOperacaoReplicacao tipo, string id)
        {
            return Replicador.RegistrarAviso(campo, existe, tipo, id);
        }

        /// <summary>
        /// Returns one group per usable input criteria, in input order. Each group holds the loaded
        /// objects and the table name.
        /// </summary>
        public List<AgrupamentoReplicacoes> ObterDados(List<CriteriaTabelaReplicacao> criterias)
        {
            List<AgrupamentoReplicacoes> agrupamentos = new List<AgrupamentoReplicacoes>();

            foreach (var item in criterias)
            {
                // Entries that are null, or whose Criteria is null, are skipped and produce no
                // group. For each usable entry, the session is cleared before the query, so
                // entities from earlier tables are detached before the next load.
                if (item != null && item.Criteria != null)
                {
                    //Otimização para ficar fazendo menos objetos na memória: https://stackoverflow.com/questions/27619787/nhibernate-commit-is-taking-very-long-time
                    Sessao.Clear();

                    try
                    {
                        System.Collections.IList list;

                        // Separado em outros métodos o unproxy
                        // para corrigir erros como dados.DocumentoFiscal estar nulo na venda
                        if (item.NomeTabela.ToLower().Trim() == "venda" ||
                            item.NomeTabela.ToLower().Trim() == "troca_cliente_venda" ||
                            item.NomeTabela.ToLower().Trim() == "atualizacao_doc_fiscal" ||
                            item.NomeTabela.ToLower().Trim() == "vinculo_venda_nf")
                        {
                            // The four sale-related table names all load Venda entities,
                            // un-proxied down to depth 5. Names are compared after ToLower and
                            // Trim, so " VENDA " matches too.
                            list = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Venda>(Sessao, item.Criteria, 5);

                            // This loop only prints the SAT serial number or the NFS-e number to
                            // the console and does not change the list. Each is check guards the
                            // cast that follows it.
                            foreach (Venda venda in list)
                            {
                                if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT)
                                {
                                    if (venda.DocumentoFiscal is CFeSAT && ((CFeSAT)venda.DocumentoFiscal).DadosSAT != null)
                                        Console.WriteLine($"Numero série SAT: {((CFeSAT)venda.DocumentoFiscal).DadosSAT.NumeroSerie}");
                                }
                                else if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                                {
                                    if (venda.DocumentoFiscal is NFSe)
                                        Console.WriteLine($"Numero NFS-e: {((NFSe)venda.DocumentoFiscal).NumeroNFSe}");
                                }

                            }
                        }
                        else if (item.NomeTabela.ToLower().Trim() == "venda_lancamento_manual")
                            list = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<VendaLancamentoManual>(Sessao, item.Criteria, 5);
                        else if (item.NomeTabela.ToLower().Trim() == "movimento_caixa")
                            list = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<MovimentoCaixa>(Sessao, item.Criteria, 4);
                        else if (item.NomeTabela.ToLower().Trim() == "caixa")
                        {
                            // Shift records are loaded to depth 5, and the pump maintenance
                            // records are then attached to them by hand.
                            list = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Caixa>(Sessao, item.Criteria, 5);
                            if (list != null)
                            {
                                foreach (Caixa cax in list)
                                {
                                    // Maintenance is fetched only for shifts that have closing
                                    // readings, using the shift's movement date and shift number.
                                    if (!Util.IsNullOrEmpty(cax.EncerrantesTurno))
                                    {
                                        var manbicos = Bico.RecuperarManutencoesBicoTurno(Sessao, cax.DataMovimento, cax.Turno);
                                        if (!Util.IsNullOrEmpty(manbicos))
                                        {
                                            foreach (var man in manbicos)
                                            {
                                                foreach (EncerranteTurno et in cax.EncerrantesTurno)
                                                {
                                                    // Each maintenance record is added to the first
                                                    // reading whose pump Id matches, and the break stops
                                                    // duplicates. For example, a maintenance for pump 7
                                                    // goes only onto the reading for pump 7, and one for
                                                    // a pump with no reading is not attached anywhere.
                                                    if (et.Bico.Id == man.Bico.Id)
                                                    {
                                                        et.ManutencoesBico.Add(man);
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (item.NomeTabela.ToLower().Trim() == "afericao")
                            list = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Afericao>(Sessao, item.Criteria, 4);
                        else if (item.NomeTabela.ToLower().Trim() == "haver_adiantamento")
                            list = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<HaverAdiantamento>(Sessao, item.Criteria, 4);
                        else if (item.NomeTabela.ToLower().Trim() == "quitacao")
                            list = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Quitacao>(Sessao, item.Criteria, 5);
                        else if (item.NomeTabela.ToLower().Trim() == "detalhe_pgto_cartao")
                            list = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<DetalhePagamentoCartao>(Sessao, item.Criteria, 5);
                        else if (item.NomeTabela.ToLower().Trim() == "troca_formas_pgto")
                            list = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<TrocaFormasPagamento>(Sessao, item.Criteria, 5);
                        else if (item.NomeTabela.ToLower().Trim() == "pedido_leitura_tanques")
                            list = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<PedidoLeituraTanques>(Sessao, item.Criteria, 3);
                        else
                            list = item.Criteria.List();

                        // The group keeps the table name exactly as received, not the lower-cased
                        // form used for matching.
                        agrupamentos.Add(new AgrupamentoReplicacoes()
                        {
                            Objetos = list,
                            NomeTabela = item.NomeTabela
                        });

                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }

            }

            return agrupamentos;
        }

        /// <summary>
        /// Builds one criteria per table from the replication tasks, leaving out deletions.
        /// </summary>
        public List<CriteriaTabelaReplicacao> ObterInstrucoes(List<TarefaReplicacao> dadosReplicacao)
        {
            List<CriteriaTabelaReplicacao> ret = new List<CriteriaTabelaReplicacao>();

            // Tasks are sorted by Id before Distinct, which keeps first occurrences, so tables
            // come out in the order of their lowest task Id. For example, tasks 1 CAIXA, 2 VENDA
            // and 3 CAIXA give CAIXA and then VENDA.
            foreach (string tabela in dadosReplicacao.OrderBy(r => r.Id).Select(r => r.Tabela).Distinct())
            {
                // Collects distinct primary keys for operations other than "D", in either case. A
                // table whose tasks are all deletions yields no keys.
                var ids = dadosReplicacao.AsEnumerable().Where(r => r.Tabela == tabela && r.Operacao.ToUpper() != "D").Select(r => r.ChavePrimaria).Distinct();

                // Tables with no remaining keys get no criteria, so ObterDados never queries them.
                if (ids.Count() > 0)
                    ret.Add(new CriteriaTabelaReplicacao()
                    {
                        NomeTabela = tabela,
                        Criteria = ObterInstrucao(tabela, ids.ToArray())
                    });
            }

            return ret;
        }
    }
}
