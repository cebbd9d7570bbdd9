/*
 * Routes one replicated DataRow to the processing method for its table, choosing the method with a
 * single switch on the upper-cased table name. Before each call, a branch may fill in the caller's
 * ref id when it arrives empty. Most branches take the key from the row's leading columns by
 * position, joined with '|' when the key has several parts. A few branches read named columns, use
 * a system value, or skip this step. The row, the key and the operation type tipo then go to the
 * chosen handler, and the caller gets back whatever id was used. No state is kept between calls,
 * so calls may come in any order.
 */
using Melnorel.RenlaZa.Business;
using System;
using System.Data;
using System.Linq;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        /// <summary>
        /// Processar returns nothing; its outputs are the handler's side effects and the possibly
        /// rewritten id. Most branches read key columns by position, so the table behind dadosPF
        /// must have its key columns first. dadosPF may be null: the key is then left as given and
        /// the null row is still passed to the handler. tipo is passed through unchanged in every
        /// branch except MOVIMENTO_ENC.
        /// </summary>
        public void Processar(DataRow dadosPF, string nomeTabela, ref string id, Melnorel.RenlaZa.Data.Enum.TiposOperacaoReplicacao tipo)
        {
            // Upper-casing makes the match ignore case, so "combustivel" and "Combustivel" both
            // reach the COMBUSTIVEL branch. Any new case label must be written in upper case, or
            // it can never match. A null nomeTabela throws NullReferenceException here, before any
            // handler runs. Only the local copy changes, because the parameter is not ref, so the
            // caller's string stays as it was.
            nomeTabela = nomeTabela.ToUpper();

            // Each case is a braced block that ends in break. C# forbids falling through from a
            // non-empty case, so a new branch must also end with break or another jump. The braces
            // keep any locals a branch declares from clashing with those of other branches.
            switch (nomeTabela)
            {
                // Key rule used by most branches: id becomes the text of column 0 only when
                // Util.IsNullOrTrimEmpty reports id as empty and a row is present. A row whose
                // first column holds 7 gives "7". A first column holding DBNull gives an empty
                // string, because DBNull.ToString() returns String.Empty. A non-empty id from the
                // caller always wins over the row.
                case "TIPO_COMBUSTIVEL":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        // The handler is called even when id is still empty, for example with no
                        // row and no key given. It receives whatever id holds after the block
                        // above, and the same holds for every branch below.
                        this.processarTipoCombustivel(dadosPF, id, tipo);
                        break;
                    }
                // Column 0 is read by position, not by name. The key is therefore whatever column
                // sits first in the replicated table, and reordering that table's columns changes
                // the id produced here.
                case "COMBUSTIVEL":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarCombustivel(dadosPF, id, tipo);
                        break;
                    }
                // When id is already set, dadosPF is never examined, so a null row with a given
                // key goes straight to the handler. When id is empty and the row is null, id stays
                // empty and nothing is indexed, so no exception is raised.
                case "PRODUTO_NIVEL1":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarProdutoNivel1(dadosPF, id, tipo);
                        break;
                    }
                case "SERVICO_NIVEL1":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarServicoNivel1(dadosPF, id, tipo);
                        break;
                    }
                case "PRODUTO_NIVEL2":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarProdutoNivel2(dadosPF, id, tipo);
                        break;
                    }
                // The assignment writes through the ref parameter. After Processar returns, the
                // caller holds the derived key, for example "1502" for a product row whose first
                // column is 1502.
                case "PRODUTO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarProduto(dadosPF, id, tipo);
                        break;
                    }
                case "PRAZO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarPrazo(dadosPF, id, tipo);
                        break;
                    }
                case "GRUPO_PRECO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarGrupoPreco(dadosPF, id, tipo);
                        break;
                    }
                case "PESSOA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarPessoa(dadosPF, id, tipo);
                        break;
                    }
                // The table name and the handler name differ here: PESSOA_PF goes to
                // processarPessoaFisica. Several branches below differ the same way, so trace a
                // record by its table label rather than by the method name.
                case "PESSOA_PF":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarPessoaFisica(dadosPF, id, tipo);
                        break;
                    }
                case "PESSOA_PJ":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarPessoaJuridica(dadosPF, id, tipo);
                        break;
                    }
                case "FUNCIONARIO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarFuncionario(dadosPF, id, tipo);
                        break;
                    }
                case "CONVENIADO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarConveniado(dadosPF, id, tipo);
                        break;
                    }
                case "PRM_ATR_LOGICO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarParametroAtributoLogico(dadosPF, id, tipo);
                        break;
                    }
                // This is a composite key: the first two columns joined by '|'. A row starting 42,
                // 5 gives "42|5". string.Format calls ToString on each value, so a DBNull part
                // becomes empty and 42 with DBNull gives "42|". The row must have at least two
                // columns, or the DataRow indexer throws IndexOutOfRangeException.
                case "PRM_ATR_LOGICO_PESSOA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        // The handler receives the joined string as its single id, not the
                        // separate column values.
                        this.processarValorParametroPessoa(dadosPF, id, tipo);
                        break;
                    }
                // TIPO_TANQUE, LEITURA_TIPO_TANQUE, TANQUE and LEITURA_TANQUE all use one-column
                // keys. Each table's id is therefore only the first column of its own row, with no
                // part from a related table.
                case "TIPO_TANQUE":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarTipoTanque(dadosPF, id, tipo);
                        break;
                    }
                case "LEITURA_TIPO_TANQUE":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarLeituraTipoTanque(dadosPF, id, tipo);
                        break;
                    }
                case "TANQUE":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarTanque(dadosPF, id, tipo);
                        break;
                    }
                case "LEITURA_TANQUE":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarLeituraTanque(dadosPF, id, tipo);
                        break;
                    }
                case "COBERTURA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarCobertura(dadosPF, id, tipo);
                        break;
                    }
                case "BICO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarBico(dadosPF, id, tipo);
                        break;
                    }
                case "VEICULO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();
                        this.processarVeiculo(dadosPF, id, tipo);
                        break;
                    }
                // Same two-part form as the other link tables. The parts follow column order, so
                // rows starting 3, 8 and 8, 3 give the different keys "3|8" and "8|3".
                case "VEICULO_TIPO_COM":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarVeiculoTipoCombustivel(dadosPF, id, tipo);
                        break;
                    }
                // PRM_ATR_LOGICO_VEICULO joins two columns, as PRM_ATR_LOGICO_PESSOA does. The
                // plain PRM_ATR_LOGICO branch above takes one.
                case "PRM_ATR_LOGICO_VEICULO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarValorParametroVeiculo(dadosPF, id, tipo);
                        break;
                    }
                // COD_BARRA uses a one-part key, while COD_BARRA_PRODUTO below uses two parts. The
                // form of id a handler receives therefore depends on the branch, not only on the
                // row.
                case "COD_BARRA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarCodigoBarra(dadosPF, id, tipo);
                        break;
                    }
                case "COD_BARRA_PRODUTO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        // Receives the "first|second" form built above, for example "789|15" for a
                        // row starting 789, 15.
                        this.processarCodigoBarraProduto(dadosPF, id, tipo);
                        break;
                    }
                case "PRECO_COMB":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarPrecoCombustivel(dadosPF, id, tipo);
                        break;
                    }
                // PRECO_COMB_BICO takes only column 0 as its key, just as PRECO_COMB does, even
                // though the two go to separate handlers.
                case "PRECO_COMB_BICO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarPrecoCombustivelBico(dadosPF, id, tipo);
                        break;
                    }
                case "PRECO_ESPECIAL":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarPrecoEspecial(dadosPF, id, tipo);
                        break;
                    }
                case "BANCO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarBanco(dadosPF, id, tipo);
                        break;
                    }
                case "CONTA_CORRENTE":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarContaCorrente(dadosPF, id, tipo);
                        break;
                    }
                case "GERENCIADOR_TEF":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarGerenciadorTEF(dadosPF, id, tipo);
                        break;
                    }
                case "CARTAO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarCartao(dadosPF, id, tipo);
                        break;
                    }
                case "CARTAO_MAGNETICO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarCartaoMagnetico(dadosPF, id, tipo);
                        break;
                    }
                case "ENDERECO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarEndereco(dadosPF, id, tipo);
                        break;
                    }
                case "CIDADE":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarCidade(dadosPF, id, tipo);
                        break;
                    }
                case "PAIS":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarPais(dadosPF, id, tipo);
                        break;
                    }
                case "TELEFONE":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarTelefone(dadosPF, id, tipo);
                        break;
                    }
                case "EMAIL":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarEmail(dadosPF, id, tipo);
                        break;
                    }
                case "SERVICO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarServico(dadosPF, id, tipo);
                        break;
                    }
                case "EMPRESA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarEmpresa(dadosPF, id, tipo);
                        break;
                    }
                case "PDV":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarPDV(dadosPF, id, tipo);
                        break;
                    }
                case "PDA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarPDA(dadosPF, id, tipo);
                        break;
                    }
                // COMPONENTE needs at least two columns. Its key is built from the first two in
                // that order.
                case "COMPONENTE":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarComponente(dadosPF, id, tipo);
                        break;
                    }
                case "CHEQUE_PRE_AVISTA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarCheque(dadosPF, id, tipo);
                        break;
                    }
                // CHEQUE_SEMFUNDO is handled by processarChequeDevolvido. Like CHEQUE_PRE_AVISTA
                // above, it uses a two-part key from columns 0 and 1.
                case "CHEQUE_SEMFUNDO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarChequeDevolvido(dadosPF, id, tipo);
                        break;
                    }
                case "ALINEAS":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarAlineas(dadosPF, id, tipo);
                        break;
                    }
                // REQUISICAO uses a two-part key, so a request row whose first two columns are 3
                // and 120 is passed on with id "3|120".
                case "REQUISICAO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarRequisicao(dadosPF, id, tipo);
                        break;
                    }
                case "HAVER_ADIANTAMENTO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarHaverAdiantamento(dadosPF, id, tipo);
                        break;
                    }

                // From HAVER_ADIANTAMENTO through CARTA_FRETE the keys are composite: two parts,
                // or three for PARCELA_CREDIARIO. Rows for these tables must arrive with their key
                // columns in the first positions.
                case "BOLETO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarBoleto(dadosPF, id, tipo);
                        break;
                    }

                case "EXTRATO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarExtrato(dadosPF, id, tipo);
                        break;
                    }

                case "NF_ELETRONICA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarNFEletronica(dadosPF, id, tipo);
                        break;
                    }

                case "NF_MODELO1":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarNFModelo1(dadosPF, id, tipo);
                        break;
                    }

                // Three-part key from columns 0, 1 and 2. A row starting 10, 2, 3 gives "10|2|3".
                // Rows for this table need at least three columns, or the indexer throws before
                // the handler is reached.
                case "PARCELA_CREDIARIO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}|{2}", dadosPF[0], dadosPF[1], dadosPF[2]);

                        this.processarParcelaCrediario(dadosPF, id, tipo);
                        break;
                    }

                case "CARTA_FRETE":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarCartaFrete(dadosPF, id, tipo);
                        break;
                    }

                // RETIRADA_TIPO is handled by processarTipoRetirada. The label and the method name
                // use opposite word order.
                case "RETIRADA_TIPO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarTipoRetirada(dadosPF, id, tipo);
                        break;
                    }

                case "TIPO_MODALIDADE_CAIXA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarTipoModalidadeCaixa(dadosPF, id, tipo);
                        break;
                    }

                // Only the row is passed. No key is built, id is neither read nor written, and
                // tipo is not forwarded. The caller gets its id back exactly as sent, and this
                // call gives the handler no operation type.
                case "MOVIMENTO_ENC":
                    {
                        this.processarMovimentoEncerrantes(dadosPF);
                        break;
                    }
                case "DESPESA_NIVEL1":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarDespesaNivel1(dadosPF, id, tipo);
                        break;
                    }

                case "DESPESA_NIVEL2":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarDespesaNivel2(dadosPF, id, tipo);
                        break;
                    }

                case "DESPESA_NIVEL3":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarDespesaNivel3(dadosPF, id, tipo);
                        break;
                    }
                // RECEITA is handled by processarTipoReceita, with a one-column key.
                case "RECEITA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarTipoReceita(dadosPF, id, tipo);
                        break;
                    }

                case "PERFIL_EMPRESA_EMPRESA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarPerfilEmpresa(dadosPF, id, tipo);
                        break;
                    }
                case "PERFIL_REDE":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarPerfilRede(dadosPF, id, tipo);
                        break;
                    }
                // RESTR_CLIENTE_ABAST is handled by processarRestricaoPessoa. Search by this label
                // when tracing restriction records.
                case "RESTR_CLIENTE_ABAST":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarRestricaoPessoa(dadosPF, id, tipo);
                        break;
                    }
                case "REDE_ADMINISTRADORA_CARTAO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarRedeAdministradoraCartao(dadosPF, id, tipo);
                        break;
                    }
                case "BANDEIRA_CARTAO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarBandeiraCartao(dadosPF, id, tipo);
                        break;
                    }

                case "ESTOQUE_PRODUTO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarEstoqueProduto(dadosPF, id, tipo);
                        break;
                    }
                // Three-part key. Rows for this table must carry at least three leading key
                // columns; a row starting 4, 1, 2 becomes "4|1|2".
                case "PRODUTO_NIVEL1_COBERTURA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}|{2}", dadosPF[0], dadosPF[1], dadosPF[2]);

                        this.processarProdutoNivel1Cobertura(dadosPF, id, tipo);
                        break;
                    }
                case "BOMBA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarBomba(dadosPF, id, tipo);
                        break;
                    }
                // Four-part key, the longest positional key in this switch. A row starting 1, 2,
                // 3, 4 gives "1|2|3|4". Fewer than four columns makes the DataRow indexer throw
                // IndexOutOfRangeException before the handler is called.
                case "GRUPO_PRECO_PESSOA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}|{2}|{3}", dadosPF[0], dadosPF[1], dadosPF[2], dadosPF[3]);

                        this.processarGrupoPrecoPessoa(dadosPF, id, tipo);
                        break;
                    }
                case "MEDICAO_FISICA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarMedicaoFisica(dadosPF, id, tipo);
                        break;
                    }
                case "DISTRIBUICAO_TANQUE":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarDistribuicaoTanque(dadosPF, id, tipo);
                        break;
                    }
                case "SUB_TIPO_PRAZO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarSubtipoPrazo(dadosPF, id, tipo);
                        break;
                    }
                case "LACRE_BOMBA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarLacreBomba(dadosPF, id, tipo);
                        break;
                    }
                case "LOCAL_ESTOQUE":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarLocalEstoque(dadosPF, id, tipo);
                        break;
                    }
                // LOCAL_ESTOQUE uses one part, while LOCAL_ESTOQUE_PRODUTO here and
                // TRANSFERENCIA_ESTOQUE below use two.
                case "LOCAL_ESTOQUE_PRODUTO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarLocalEstoqueProduto(dadosPF, id, tipo);
                        break;
                    }
                case "TRANSFERENCIA_ESTOQUE":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarTransferenciaEstoque(dadosPF, id, tipo);
                        break;
                    }
                case "REGIME_TRIBUTARIO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarRegimeTributario(dadosPF, id, tipo);
                        break;
                    }
                case "REGIME_TRIBUTARIO_ALIQUOTA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarRegimeTributarioAliquota(dadosPF, id, tipo);
                        break;
                    }
                // CFOP is keyed on two columns, unlike NATUREZA_OPERACAO below, which uses one.
                case "CFOP":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarCFOP(dadosPF, id, tipo);
                        break;
                    }
                case "NATUREZA_OPERACAO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarNaturezaOperacao(dadosPF, id, tipo);
                        break;
                    }
                // Key choice: PERFIL_IBPT_ID when the table has that column and its value is above
                // zero, otherwise the VERSAO column. Contains is tested first and &&
                // short-circuits, so the field is never read from a table that lacks it. A null
                // value becomes 0 through ?? 0 and so falls back; an id of 17 gives "17". The
                // unbraced else pairs with the innermost if, so the fallback runs only when id was
                // empty and a row exists.
                case "PERFIL_IBPT":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                if ((dadosPF.Table.Columns.Contains("PERFIL_IBPT_ID")) && (Replicador.Field<int?>(dadosPF, "PERFIL_IBPT_ID") ?? 0) > 0)
                                    id = Replicador.Field<int>(dadosPF, "PERFIL_IBPT_ID").ToString();
                                else
                                    id = Replicador.Field<string>(dadosPF, "VERSAO");

                        // The handler therefore receives either a numeric string or the VERSAO
                        // text, depending on the row.
                        this.processarPerfilIBPT(dadosPF, id, tipo);
                        break;
                    }
                // Same choice as PERFIL_IBPT, but the fallback is a four-part key
                // UF|TIPO|CODIGO|EX. Each integer that Field returns as null becomes 0 through ??
                // 0. For example, UF "SP", TIPO 0, CODIGO null and EX 1 give "SP|0|0|1". Columns
                // are read by name here, so column order does not matter for this table.
                case "ALIQUOTAS_IBPT":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                if ((dadosPF.Table.Columns.Contains("ALIQUOTAS_IBPT_ID")) && (Replicador.Field<int?>(dadosPF, "ALIQUOTAS_IBPT_ID") ?? 0) > 0)
                                    id = Replicador.Field<int>(dadosPF, "ALIQUOTAS_IBPT_ID").ToString();
                                else
                                    id = string.Format("{0}|{1}|{2}|{3}", Replicador.Field<string>(dadosPF, "UF"),
                                                                          Replicador.Field<int?>(dadosPF, "TIPO") ?? 0,
                                                                          Replicador.Field<int?>(dadosPF, "CODIGO") ?? 0,
                                                                          Replicador.Field<int?>(dadosPF, "EX") ?? 0);

                        // The id passed on may be a single number or the four-part fallback, so
                        // the handler gets one of two forms.
                        this.processarAliquotasIBPT(dadosPF, id, tipo);
                        break;
                    }
                case "MODELO_DOC_FISCAL_ACOBERTAMENTO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarModeloDocumentoFiscalAcobertamento(dadosPF, id, tipo);
                        break;
                    }
                case "PRM_INTEGRACAO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarParametroIntegracaoSistema(dadosPF, id, tipo);
                        break;
                    }
                case "PRM_INTEGRACAO_VALOR":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarValorParametroIntegracaoSistema(dadosPF, id, tipo);
                        break;
                    }
                case "CHEQUE_MODELO_IMPRESSAO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarChequeModeloImpressao(dadosPF, id, tipo);
                        break;
                    }
                case "FILA_PRODUCAO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarFilaProducao(dadosPF, id, tipo);
                        break;
                    }
                case "LISTA_SERVICOS":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarListaServicos(dadosPF, id, tipo);
                        break;
                    }
                // No key is derived here. id goes to the handler exactly as the caller sent it,
                // even if empty, and tipo is still forwarded, unlike MOVIMENTO_ENC.
                case "ENCERRANTE_BICO":
                    {
                        this.processarEncerranteBico(dadosPF, id, tipo);
                        break;
                    }
                case "MAQUINA_CARTAO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarMaquinaCartao(dadosPF, id, tipo);
                        break;
                    }
                // ESTOQUE_INICIO_DIA uses a three-part key from columns 0 to 2, so rows for it
                // need at least three columns.
                case "ESTOQUE_INICIO_DIA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}|{2}", dadosPF[0], dadosPF[1], dadosPF[2]);

                        this.processarEstoqueInicialDia(dadosPF, id, tipo);
                        break;
                    }
                case "PRIMEIRO_DOC_ECF_DIA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarPrimeiroDocumentoECFDia(dadosPF, id, tipo);
                        break;
                    }
                case "COMPRA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarCompra(dadosPF, id, tipo);
                        break;
                    }
                // ITEM_COMPRA uses only column 0, just as COMPRA does.
                case "ITEM_COMPRA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarItemCompra(dadosPF, id, tipo);
                        break;
                    }
                case "PEDIDO_LEITURA_TANQUES":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarPedidoLeituraTanques(dadosPF, id, tipo);
                        break;
                    }
                case "CODIGO_ANP":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarCodigoANP(dadosPF, id, tipo);
                        break;
                    }
                case "CONTR_ENCERRANTES_PAF":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarControleEncerrantesPAF(dadosPF, id, tipo);
                        break;
                    }
                // EXECUTAVEIS is handled by processarArquivoDownload. The label and the method
                // name share no words, so search by the label.
                case "EXECUTAVEIS":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarArquivoDownload(dadosPF, id, tipo);
                        break;
                    }

                case "MOTIVOS_DESONERACAO_ICMS":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarMotivoDesoneracaoICMS(dadosPF, id, tipo);
                        break;
                    }

                case "TB_COMBO_MIX":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarComboMix(dadosPF, id, tipo);
                        break;
                    }

                case "TB_COMBO_GRUPO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarComboGrupo(dadosPF, id, tipo);
                        break;
                    }

                case "TB_COMBO_GRUPO_ITEM":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarComboGrupoItem(dadosPF, id, tipo);
                        break;
                    }

                case "DELIVERY":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarDelivery(dadosPF, id, tipo);
                        break;
                    }

                // IPP_KMV uses a three-part key. IPP_COMBUSTIVEL below uses the same form, so rows
                // of both tables need three leading key columns.
                case "IPP_KMV":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}|{2}", dadosPF[0], dadosPF[1], dadosPF[2]);

                        this.processarKMV(dadosPF, id, tipo);
                        break;
                    }

                case "IPP_COMBUSTIVEL":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}|{2}", dadosPF[0], dadosPF[1], dadosPF[2]);

                        this.processarIppCombustivel(dadosPF, id, tipo);
                        break;
                    }

                case "COMB_SUJ_TRIB_MONOFASICA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarCombSujTribMonofasica(dadosPF, id, tipo);
                        break;
                    }

                case "COMBUSTIVEL_EMPRESA":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarCombustivelEmpresa(dadosPF, id, tipo);
                        break;
                    }

                case "COMBUSTIVEL_IMPORTADOR_PRODUTOR":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarCombustivelImportadorProdutor(dadosPF, id, tipo);
                        break;
                    }

                case "MAQUINA_SMART_POS":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarMaquinaSmartPOS(dadosPF, id, tipo);
                        break;
                    }

                // PRM_ATR_LOGICO_MAQ_SMART_POS uses a two-part key, like the other per-entity
                // parameter link tables.
                case "PRM_ATR_LOGICO_MAQ_SMART_POS":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarValorParametroMaquinaSmartPOS(dadosPF, id, tipo);
                        break;
                    }

                // The key comes from Sistema.IdEmpresa rather than from the row, so every row of
                // this table gets the same id. The row must still be non-null for the assignment
                // to run, although none of its values are read.
                case "CONFIG_AUTOATENDIMENTO":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = Sistema.IdEmpresa.ToString();

                        this.processarConfigAutoatendimento(dadosPF, id, tipo);
                        break;
                    }

                // Like the PRM_ATR_LOGICO_ link tables for PESSOA, VEICULO and MAQ_SMART_POS, the
                // key joins two columns (company|parameter), the form the handler splits.
                case "PRM_ATR_LOGICO_CONFIG_AUTOATEND":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);

                        this.processarParametroAtributoLogicoConfiguracaoAutoatendimento(dadosPF, id, tipo);
                        break;
                    }

                case "SAT":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarSAT(dadosPF, id, tipo);
                        break;
                    }

                case "ALIQUOTA_CBS_IBS_UF":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarCBSIBS(dadosPF, id, tipo);
                        break;
                    }

                // ALIQUOTA_CBS_IBS_UF_DIF uses a one-column key, like ALIQUOTA_CBS_IBS_UF above.
                // The two tables go to separate handlers, so changing one branch does not affect
                // the other.
                case "ALIQUOTA_CBS_IBS_UF_DIF":
                    {
                        if (Util.IsNullOrTrimEmpty(id))
                            if (dadosPF != null)
                                id = dadosPF[0].ToString();

                        this.processarCBSIBSDiferido(dadosPF, id, tipo);
                        break;
                    }

                // An unmatched name only writes an ERRO log entry naming the upper-cased table.
                // Nothing is thrown, id keeps its incoming value and the method returns normally.
                // The caller cannot tell from Processar alone that no handler ran.
                default:
                    {
                        Util.GerarLog(TiposLog.Erro, string.Format("ERRO: Tabela desconhecida: {0}", nomeTabela));
                        break;
                    }
            }
        }
    }
}
