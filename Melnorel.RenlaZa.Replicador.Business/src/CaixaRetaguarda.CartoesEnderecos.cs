/*
 * Mirrors single rows from the back-office database into the local database through NHibernate,
 * one private method per source table, all sharing the Sessao session. Each method receives the
 * source row, the record key as a string and the operation type. It looks the local entity up by
 * that key, deletes it when the operation is Delete and the entity exists, and otherwise fills a
 * new or already loaded entity from the row's columns and saves or updates it. Every path except
 * one ends with a flush, so each call writes its change at once. Most related records are linked
 * as new objects holding only a key, but a city is loaded and must already exist locally. A card
 * whose supplier is missing first triggers replication of that supplier.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Data;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        /// <summary>
        /// Método responsável por processar dados da tabela CONTA do PFWin
        /// </summary>
        private void processarContaCorrente(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // The string key is matched against the entity identifier. UniqueResult gives null
            // when no row matches, and that null decides between insert and update below.
            var c = Sessao.CreateCriteria<ContaCorrente>();
            c.Add(Restrictions.IdEq(id));

            ContaCorrente cc = c.UniqueResult<ContaCorrente>();
            // When true, the record does not exist locally yet: a Delete is then ignored, and any
            // other operation ends in Save instead of Update.
            bool inc = cc == null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (!inc) Sessao.Delete(cc);
            }
            else
            {
                // Reusing the loaded instance lets Update modify the object the session already
                // tracks. A new object is created only when nothing was found.
                cc = cc ?? new ContaCorrente();
                cc.Id = Replicador.Field<int>(dadosPF, "CONTA_CORRENTE_ID");
                cc.Tipo = Replicador.Field<short>(dadosPF, "TIPO");
                cc.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                // Only the bank key is set on a fresh Banco, so what gets written is the link to
                // that bank, not bank data. A null BANCO_ID leaves the account without a bank.
                cc.Banco = Replicador.Field<int?>(dadosPF, "BANCO_ID") == null ? null : new Banco { Id = Replicador.Field<int>(dadosPF, "BANCO_ID") };
                // The lifted comparison is false for null, so a null, zero or negative
                // COBERTURA_ID clears the link. For example, 0 gives null and 3 gives a Cobertura
                // with Id 3.
                cc.Cobertura = Replicador.Field<short?>(dadosPF, "COBERTURA_ID") > 0 ? new Cobertura { Id = Replicador.Field<short>(dadosPF, "COBERTURA_ID") } : null;
                cc.NumeroAgencia = Replicador.Field<string>(dadosPF, "NUM_AGENCIA");
                cc.NomeAgencia = Replicador.Field<string>(dadosPF, "NOM_AGENCIA");
                cc.NumeroContaCorrente = Replicador.Field<string>(dadosPF, "NUM_CONTA_CORRENTE");
                // Only the value 1 means active. Null, 0 or any other value gives false.
                cc.Ativo = Replicador.Field<short?>(dadosPF, "SN_ATIVO") == 1;
                // The decimal columns become double with null kept as null, so a missing fee stays
                // unset rather than turning into zero.
                cc.ValorTarifaBoleto = (double?)Replicador.Field<decimal?>(dadosPF, "VAL_TAR_BOL");
                cc.ValorTarifaCliente = (double?)Replicador.Field<decimal?>(dadosPF, "VAL_TAR_CLIENTE");
                // A missing print layout becomes 0 because the target property cannot hold null.
                cc.IdLayoutImpressaoCheques = Replicador.Field<int?>(dadosPF, "CHEQUE_MODELO_IMPRESSAO_ID") ?? 0;

                if (inc)
                    Sessao.Save(cc);
                else
                    Sessao.Update(cc);
            }

            // Flushes even after an ignored Delete, which writes anything else already pending in
            // the session.
            Sessao.Flush();
        }

        /// <summary>
        /// Método responsável por processar dados da tabela GERENCIADOR_TEF do PFWin
        /// </summary>
        private void processarGerenciadorTEF(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<GerenciadorTEF>();
            c.Add(Restrictions.IdEq(id));

            GerenciadorTEF gerenciadorTEF = c.UniqueResult<GerenciadorTEF>();
            bool inc = gerenciadorTEF == null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                // Unlike the other methods, a Delete for a record that does not exist locally
                // returns before the flush.
                if (inc) return;
                Sessao.Delete(gerenciadorTEF);
            }
            else
            {
                gerenciadorTEF = gerenciadorTEF ?? new GerenciadorTEF();
                gerenciadorTEF.Id = Replicador.Field<int>(dadosPF, "GERENCIADOR_TEF_ID");
                gerenciadorTEF.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                gerenciadorTEF.Bandeira = Replicador.Field<string>(dadosPF, "BANDEIRA");
                gerenciadorTEF.PastaRequisicao = Replicador.Field<string>(dadosPF, "PASTA_REQ");
                gerenciadorTEF.PastaResposta = Replicador.Field<string>(dadosPF, "PASTA_RESP");
                gerenciadorTEF.Executavel = Replicador.Field<string>(dadosPF, "EXECUTAVEL");
                gerenciadorTEF.NomeApresentacao = Replicador.Field<string>(dadosPF, "NOME_APRESENTACAO");
                // A null source value becomes 0.
                gerenciadorTEF.IdGerenciadorUtilizado = Replicador.Field<int?>(dadosPF, "GERENCIADOR_UTILIZADO_ID").GetValueOrDefault();

                // A null TIPO_COMUNICACAO reads as 0, and that 0 goes through the same check. Any
                // code that is not a member of TiposComunicacaoTEF falls back to Arquivo instead
                // of being stored as an undefined enum value.
                int tipoComunicacao = Replicador.Field<short?>(dadosPF, "TIPO_COMUNICACAO").GetValueOrDefault();
                if (Enum.IsDefined(typeof(TiposComunicacaoTEF), tipoComunicacao))
                    gerenciadorTEF.TipoComunicacaoTEF = (TiposComunicacaoTEF)tipoComunicacao;
                else
                    gerenciadorTEF.TipoComunicacaoTEF = TiposComunicacaoTEF.Arquivo;

                if (inc)
                    Sessao.Save(gerenciadorTEF);
                else
                    Sessao.Update(gerenciadorTEF);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Método responsável por processar dados da tabela CARTAO do PFWin
        /// </summary>
        private void processarCartao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<Cartao>();
            c.Add(Restrictions.IdEq(id));

            Cartao cartao = c.UniqueResult<Cartao>();
            bool inc = cartao == null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (!inc) Sessao.Delete(cartao);
            }
            else
            {
                cartao = cartao ?? new Cartao();

                cartao.Id = Replicador.Field<int>(dadosPF, "CARTAO_ID");
                cartao.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                cartao.LiberaDataDeposito = Replicador.Field<short?>(dadosPF, "SN_LIBERA_DAT").GetValueOrDefault() == 1;
                cartao.ContraVale = Replicador.Field<short?>(dadosPF, "SN_CONTRA_VALE").GetValueOrDefault() == 1;
                // The account link is always set. CONTA_CORRENTE_ID is read as a non-nullable int,
                // unlike the optional links elsewhere.
                cartao.ContaCorrente = new ContaCorrente { Id = Replicador.Field<int>(dadosPF, "CONTA_CORRENTE_ID") };
                cartao.NumeroDiasReceber = Replicador.Field<Int32?>(dadosPF, "NUM_DIAS_RECEBER");
                cartao.PercentualTaxaAdministradora = (double?)Replicador.Field<decimal?>(dadosPF, "PER_TAXA_ADM");
                cartao.ValorCustoOperacao = (double?)Replicador.Field<decimal?>(dadosPF, "VAL_CUSTO_OPERACAO");
                cartao.Ativo = Replicador.Field<short?>(dadosPF, "SN_ATIVO").GetValueOrDefault() == 1;
                // A null PESSOA_ID becomes 0, which skips the supplier check below.
                cartao.IdFornecedorRedeAdministradora = Replicador.Field<int?>(dadosPF, "PESSOA_ID").GetValueOrDefault();

                // Verificar se o fornecedor vinculado ao cartão existe
                if (cartao.IdFornecedorRedeAdministradora > 0)
                {
                    // The criteria variable is reused here for the supplier query. The card
                    // criteria are not needed any more because the card was already fetched.
                    c = Sessao.CreateCriteria<Fornecedor>();
                    c.Add(Restrictions.IdEq(cartao.IdFornecedorRedeAdministradora));

                    if (c.UniqueResult<Fornecedor>() == null)
                    {
                        // Pulls the missing supplier's PESSOA row across before the card is saved.
                        replicarItemAvulsoDeRetaguardaParaCaixa("PESSOA", cartao.IdFornecedorRedeAdministradora.ToString());

                        // Running the same criteria again sends a fresh query, which now sees the
                        // supplier if that replication inserted it. If it is still missing, only a
                        // log entry is written and the card is saved anyway with its supplier key.
                        if (c.UniqueResult<Fornecedor>() == null)
                            Util.GerarLog(TiposLog.Replicacao, "ERRO: O cartão ID = " + id + " está vinculado ao fornecedor " + cartao.IdFornecedorRedeAdministradora.ToString() + ", que não foi encontrado no PFWin");
                    }
                }
                // A null GERENCIADOR_TEF_ID clears the link. Otherwise only the key is set on a
                // fresh GerenciadorTEF.
                cartao.GerenciadorTEF = Replicador.Field<Int32?>(dadosPF, "GERENCIADOR_TEF_ID") == null ? null : new GerenciadorTEF { Id = Replicador.Field<int>(dadosPF, "GERENCIADOR_TEF_ID") };
                object redeAdministradoraId = Replicador.Field<object>(dadosPF, "REDE_ADMINISTRADORA_ID");
                // The boxed column value may be a short or an int depending on the source column
                // type. A boxed short must be unboxed as short before widening, because casting it
                // straight to int would throw InvalidCastException.
                cartao.RedeAdministradoraId = redeAdministradoraId == null ? (int?)null : (redeAdministradoraId is short ? (short)redeAdministradoraId : (int)redeAdministradoraId);
                // When the card table itself has BANDEIRA_CARTAO_ID, the row carries that column
                // under the suffixed name. Otherwise the plain BANDEIRA_CARTAO_ID column is read
                // with the same short-or-int unboxing as above.
                if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("CARTAO", "BANDEIRA_CARTAO_ID"))
                    cartao.BandeiraCartaoId = Replicador.Field<Int32?>(dadosPF, "BANDEIRA_CARTAO_ID_TBL_CARTAO");
                else
                {
                    object bandeiraCartaoId = Replicador.Field<object>(dadosPF, "BANDEIRA_CARTAO_ID");
                    cartao.BandeiraCartaoId = bandeiraCartaoId == null ? (int?)null : (bandeiraCartaoId is short ? (short)bandeiraCartaoId : (int)bandeiraCartaoId);
                }
                // Applies the same column-existence choice to TIPO_OPERACAO, picking the suffixed
                // column when the card table has its own.
                var tipoOperacaoCartao = SQLUtil.VerificarExistenciaCampoTabelaPFWin("CARTAO", "TIPO_OPERACAO") ? Replicador.Field<string>(dadosPF, "TIPO_OPERACAO_TABELA_CARTAO") : Replicador.Field<string>(dadosPF, "TIPO_OPERACAO");
                // A null, empty or blank value means Ambos, and "C" means Credito after trimming
                // and ignoring case. Any other value means Debito. For example, " c " gives
                // Credito, while both "D" and "X" give Debito.
                cartao.TipoOperacao = Util.IsNullOrTrimEmpty(tipoOperacaoCartao) ? TiposCartao.Ambos : (tipoOperacaoCartao.ToUpper().Trim() == "C" ? TiposCartao.Credito : TiposCartao.Debito);
                cartao.Bins = Replicador.Field<string>(dadosPF, "BINS");
                cartao.PermitirTrocoCartaoFrete = Replicador.Field<short?>(dadosPF, "SN_PERMITIR_TROCO_CARTAO_FRETE").GetValueOrDefault() == 1;
                // Null prazo and grace-period values become 0.
                cartao.IdPrazo = Replicador.Field<int?>(dadosPF, "PRAZO_ID").GetValueOrDefault();
                cartao.NumeroDiasCarenciaVencimentoLote = Replicador.Field<Int32?>(dadosPF, "NUM_DIAS_CARENCIA_VENC_LOTE").GetValueOrDefault();

                // Tipo de cálculo da data de depósito: a partir da data de emissão do cupom fiscal ou da data de finalização do pagamento do cartão.
                short tipoCalculoDataDeposito = Replicador.Field<short?>(dadosPF, "TIPO_CALCULO_DAT_DEPOSITO").GetValueOrDefault();
                // Only the exact code of DataEmissaoCupom selects it, and every other value
                // selects DataDeFinalizarPgtoCartao. A null column reads as 0 and goes through the
                // same comparison.
                cartao.TipoCalculoDataDeposito = tipoCalculoDataDeposito == (short)TiposCalculoDataDepositoCartao.DataEmissaoCupom ? TiposCalculoDataDepositoCartao.DataEmissaoCupom : TiposCalculoDataDepositoCartao.DataDeFinalizarPgtoCartao;

                if (inc)
                    Sessao.Save(cartao);
                else
                    Sessao.Update(cartao);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Método responsável por processar dados da tabela CARTAO_MAGNETICO do PFWin
        /// </summary>
        private void processarCartaoMagnetico(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<CartaoMagnetico>();
            c.Add(Restrictions.IdEq(id));

            CartaoMagnetico cartaoMagnetico = c.UniqueResult<CartaoMagnetico>();
            bool inc = cartaoMagnetico == null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (!inc) Sessao.Delete(cartaoMagnetico);
            }
            else
            {
                cartaoMagnetico = cartaoMagnetico ?? new CartaoMagnetico();
                cartaoMagnetico.Id = Replicador.Field<int>(dadosPF, "CARTAO_MAGNETICO_ID");
                // A null PESSOA_ID leaves the magnetic card without a person. Otherwise only the
                // key is set on a fresh Pessoa.
                cartaoMagnetico.Pessoa = Replicador.Field<int?>(dadosPF, "PESSOA_ID") == null ? null : new Pessoa { Id = Replicador.Field<int>(dadosPF, "PESSOA_ID") };
                cartaoMagnetico.NumeroCartao = Replicador.Field<string>(dadosPF, "NUM_CARTAO");
                // A missing percentage is stored as 0. For example, 2.5 in the source becomes 2.5
                // as a double.
                cartaoMagnetico.PercentualDescontoAcrescimo = (Double)(Replicador.Field<decimal?>(dadosPF, "PER_DESC_ACRES") ?? 0);

                if (inc)
                    Sessao.Save(cartaoMagnetico);
                else
                    Sessao.Update(cartaoMagnetico);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Método responsável por processar dados da tabela ENDERECO do PFWin
        /// </summary>
        private void processarEndereco(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<Endereco>();
            c.Add(Restrictions.IdEq(id));

            Endereco e = c.UniqueResult<Endereco>();
            bool inc = e == null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (!inc) Sessao.Delete(e);
            }
            else
            {
                e = e ?? new Endereco();
                e.Id = Replicador.Field<int>(dadosPF, "ENDERECO_ID");
                // A null PESSOA_ID leaves the address without an owner. Otherwise only the key is
                // set on a fresh Pessoa.
                e.Pessoa = Replicador.Field<int?>(dadosPF, "PESSOA_ID") == null ? null : new Pessoa { Id = Replicador.Field<int>(dadosPF, "PESSOA_ID") };
                e.Logradouro = Replicador.Field<string>(dadosPF, "ENDERECO");
                e.Bairro = Replicador.Field<string>(dadosPF, "BAIRRO");
                // A null postal code is stored as 0.
                e.CEP = Replicador.Field<int?>(dadosPF, "CEP") ?? 0;
                e.CaixaPostal = Replicador.Field<string>(dadosPF, "CX_POSTAL");
                e.EMail = Replicador.Field<string>(dadosPF, "EMAIL");
                e.TipoEndereco = Replicador.Field<string>(dadosPF, "TIPO_ENDERECO");
                e.Contato = Replicador.Field<string>(dadosPF, "CONTATO");
                e.Numero = Replicador.Field<string>(dadosPF, "NUMERO");
                e.Complemento = Replicador.Field<string>(dadosPF, "COMPLEMENTO");

                // Null, zero and negative city keys all mean no city.
                int cidId = Replicador.Field<int?>(dadosPF, "CIDADE_ID") ?? 0;

                if (cidId <= 0)
                    e.Cidade = null;
                else
                {
                    // The city is actually loaded here, not linked by key alone, so that a missing
                    // city can be detected. Cities therefore have to be replicated before the
                    // addresses that use them.
                    Cidade cid = Sistema.Sessao.CreateCriteria<Cidade>().Add(Restrictions.IdEq(cidId)).UniqueResult<Cidade>();

                    // The throw aborts this address. The message asks the operator to correct
                    // CIDADE_ID in the source and redo the initial replication.
                    if (cid == null)
                        throw new Exception(String.Format("Conteúdo inválido no campo CIDADE_ID da tabela ENDERECO do PFWin (referente ao ENDERECO_ID = {0}). Favor acertar o conteúdo desse campo e depois refazer a replicação inicial.", e.Id));

                    e.Cidade = cid;
                }

                // A null PAIS_ID leaves the country empty. Any other value, including 0, becomes a
                // Pais carrying just that key.
                e.Pais = Replicador.Field<int?>(dadosPF, "PAIS_ID") == null ? null : new Pais { Id = Replicador.Field<int>(dadosPF, "PAIS_ID") };
                if (inc)
                    Sessao.Save(e);
                else
                    Sessao.Update(e);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Método responsável por processar dados da tabela CIDADE do PFWin
        /// </summary>
        private void processarCidade(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<Cidade>();
            c.Add(Restrictions.IdEq(id));

            Cidade e = c.UniqueResult<Cidade>();
            bool inc = e == null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (!inc) Sessao.Delete(e);
            }
            else
            {
                e = e ?? new Cidade();
                e.Id = Replicador.Field<int>(dadosPF, "CIDADE_ID");
                e.Nome = Replicador.Field<string>(dadosPF, "NOME");
                e.UF = Replicador.Field<string>(dadosPF, "UF");
                // A null city code is stored as 0.
                e.Codigo = Replicador.Field<int?>(dadosPF, "COD_CIDADE") ?? 0;

                int? paisId = Replicador.Field<int?>(dadosPF, "PAIS_ID");
                // Both null and non-positive PAIS_ID values clear the country link, so for example
                // 0 gives no country.
                e.Pais = paisId == null || paisId <= 0 ? null : new Pais { Id = Replicador.Field<int>(dadosPF, "PAIS_ID") };
                if (inc)
                    Sessao.Save(e);
                else
                    Sessao.Update(e);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Método responsável por processar dados da tabela PAIS do PFWin
        /// </summary>
        private void processarPais(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<Pais>();
            c.Add(Restrictions.IdEq(id));

            Pais e = c.UniqueResult<Pais>();
            bool inc = e == null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (!inc) Sessao.Delete(e);
            }
            else
            {
                e = e ?? new Pais();
                e.Id = Replicador.Field<int>(dadosPF, "PAIS_ID");
                e.Nome = Replicador.Field<string>(dadosPF, "NOME");

                if (inc)
                    Sessao.Save(e);
                else
                    Sessao.Update(e);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Método responsável por processar dados da tabela TELEFONE do PFWin, referente aos dados de telefone da pessoa
        /// </summary>
        private void processarTelefone(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<Telefone>();
            c.Add(Restrictions.IdEq(id));

            Telefone e = c.UniqueResult<Telefone>();
            bool inc = e == null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (!inc) Sessao.Delete(e);
            }
            else
            {
                e = e ?? new Telefone();
                // The source FONE_ID is written to PFWinId, and Id is not assigned in this method.
                e.PFWinId = Replicador.Field<int>(dadosPF, "FONE_ID");
                e.Pessoa = Replicador.Field<int?>(dadosPF, "PESSOA_ID") == null ? null : new Pessoa { Id = Replicador.Field<int>(dadosPF, "PESSOA_ID") };
                // A null TIPO_TELEFONE falls back to the Normal type. Any other value is stored as
                // given, without checking it against the known types.
                e.TipoTelefone = Replicador.Field<int?>(dadosPF, "TIPO_TELEFONE") == null ? (int)TipoTelefoneFone.Fixo : Replicador.Field<int>(dadosPF, "TIPO_TELEFONE");
                e.NumeroTelefone = Replicador.Field<string>(dadosPF, "NUM_TELEFONE");
                e.Observacao = Replicador.Field<string>(dadosPF, "OBSERVACAO");

                if (inc)
                    Sessao.Save(e);
                else
                    Sessao.Update(e);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Método responsável por processar dados da tabela EMAIL do PFWin, referente aos dados de email da pessoa
        /// </summary>
        private void processarEmail(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<Email>();
            c.Add(Restrictions.IdEq(id));

            Email e = c.UniqueResult<Email>();
            bool inc = e == null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (!inc) Sessao.Delete(e);
            }
            else
            {
                e = e ?? new Email();
                e.Id = Replicador.Field<int>(dadosPF, "EMAIL_ID");
                // A null PESSOA_ID leaves the e-mail without an owner. Otherwise only the key is
                // set on a fresh Pessoa.
                e.Pessoa = Replicador.Field<int?>(dadosPF, "PESSOA_ID") == null ? null : new Pessoa { Id = Replicador.Field<int>(dadosPF, "PESSOA_ID") };
                e.EnderecoEmail = Replicador.Field<string>(dadosPF, "EMAIL");
                e.Observacao = Replicador.Field<string>(dadosPF, "OBSERVACAO");
                // Each of these flags is true only for "S" after trimming and ignoring case, so "s
                // " gives true. Null, "N" or any other text gives false. The null test comes first
                // so that ToUpper is never called on null.
                e.EmailUsadoParaEnvioNFe = Replicador.Field<string>(dadosPF, "SN_NFE") != null && Replicador.Field<string>(dadosPF, "SN_NFE").ToUpper().Trim() == "S";
                e.EmailUsadoParaEnvioBoleto = Replicador.Field<string>(dadosPF, "SN_BOLETO") != null && Replicador.Field<string>(dadosPF, "SN_BOLETO").ToUpper().Trim() == "S";
                e.EmailUsadoParaEnvioFechamento = Replicador.Field<string>(dadosPF, "SN_FECHAMENTO") != null && Replicador.Field<string>(dadosPF, "SN_FECHAMENTO").ToUpper().Trim() == "S";
                e.EmailUsadoParaEnvioCupomFiscal = Replicador.Field<string>(dadosPF, "SN_CUPOM_FISCAL") != null && Replicador.Field<string>(dadosPF, "SN_CUPOM_FISCAL").ToUpper().Trim() == "S";

                if (inc)
                    Sessao.Save(e);
                else
                    Sessao.Update(e);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Método responsável por processar dados da tabela CODIGO_ANP do PFWin
        /// </summary>
        private void processarCodigoANP(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<CodigoANP>();
            // Fuel product codes are matched on their Codigo property, not on the identifier, and
            // the key passed in is that code text.
            c.Add(Restrictions.Eq("Codigo", id));

            CodigoANP e = c.UniqueResult<CodigoANP>();
            bool inc = e == null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (!inc) Sessao.Delete(e);
            }
            else
            {
                e = e ?? new CodigoANP();
                // Writing Codigo again keeps the local key equal to the source code on an insert.
                // On an update it rewrites the same value.
                e.Codigo = Replicador.Field<string>(dadosPF, "CODIGO");
                e.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                // Only the value 1 turns on GeraBlocoICMSDest. Null and every other value give
                // false.
                e.GeraBlocoICMSDest = Replicador.Field<short?>(dadosPF, "GERA_BLOCO_ICMSDEST").GetValueOrDefault() == 1;

                if (inc)
                    Sessao.Save(e);
                else
                    Sessao.Update(e);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Método responsável por processar dados da tabela ARQUIVO do PFWin (versões da CaixaFácil no ADM do PFWin)
        /// </summary>
        private void processarArquivoDownload(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<ArquivoDownload>();
            // Downloads are matched on IdArquivoADM, so the string key is first converted to an
            // integer.
            c.Add(Restrictions.Eq("IdArquivoADM", Util.ToInt32(id)));

            ArquivoDownload e = c.UniqueResult<ArquivoDownload>();
            bool inc = e == null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (!inc) Sessao.Delete(e);
            }
            else
            {
                e = e ?? new ArquivoDownload();
                // "cfwin", after trimming and ignoring case, marks the file as RenlaZaWin.
                // Every other category becomes RenlaZaAdmin.
                e.Categoria = Replicador.Field<string>(dadosPF, "CATEGORIA").ToLower().Trim() == "cfwin" ? CategoriaArquivoDownload.RenlaZaWin : CategoriaArquivoDownload.RenlaZaAdmin;
                // A null ARQUIVO_ID is stored as 0.
                e.IdArquivoADM = Replicador.Field<int?>(dadosPF, "ARQUIVO_ID").GetValueOrDefault();
                e.Nome = Replicador.Field<string>(dadosPF, "NOME");
                e.VersaoString = Replicador.Field<string>(dadosPF, "VERSAO");
                e.Arquivo = null;
                // The whole binary content comes from the EXECUTAVEL column as a byte array.
                e.Arquivo = Replicador.Field<byte[]>(dadosPF, "EXECUTAVEL");

                if (inc)
                    Sessao.Save(e);
                else
                    Sessao.Update(e);
            }

            Sessao.Flush();
        }
    }
}
