/*
 * Members of RetaguardaCaixa that its other parts call: the error count and warnings of a batch,
 * the back-office query of a table (ObterInstrucao, dispatching on the same table names as
 * CaixaRetaguarda.Processar to the query builders of RetaguardaCaixa and RetaguardaCaixa.Consultas.cs)
 * and of a task list (ObterInstrucoes, one query per table, named with Replicador.SeparadorNomeTabela),
 * the id generator command, the caches of back-office ECFs and coverage count. The writers of the till's
 * records (sending them to the back office) are in RetaguardaCaixa.EscritoresVenda.cs and
 * RetaguardaCaixa.EscritoresMovimentos.cs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Caixa = Melnorel.RenlaZa.Data.Caixa;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class RetaguardaCaixa
    {
        /// <summary>Tarefas que falharam desde que o contador foi zerado por quem processa o lote.</summary>
        public int QuantidadeErros { get; set; }

        /// <summary>ECFs já identificados no PFWin (cache de obterIdECF_PFWin).</summary>
        private List<ECF_PFWin> ecfs_PFWin = null;

        /// <summary>Tamanho da coluna OBSERVACAO dos cheques de troco no PFWin, lido uma vez.</summary>
        private int tamanhoCampoObsChequeTrocoPFWin = 0;

        /// <summary>Quantidade de coberturas e hora da última contagem, por conexão de banco de dados.</summary>
        private static Dictionary<int, int> qtdCoberturasPosto = null;
        /// <summary>
        /// Both coverage dictionaries are static, so every RetaguardaCaixa instance shares them,
        /// and they start as null, so code that reads them has to handle null.
        /// </summary>
        private static Dictionary<int, DateTime> dataHoraUltimaContagemCoberturas = null;

        /// <summary>
        /// One entry of the ecfs_PFWin cache, holding an ECF's back-office id together with the
        /// company id and serial number stored with it.
        /// </summary>
        private class ECF_PFWin
        {
            public int IdECF { get; set; }
            /// <summary>
            /// The company id is a long while the ECF id is an int, so comparisons against an int
            /// company id widen it implicitly.
            /// </summary>
            public long IdEmpresa { get; set; }
            public string NumeroSerie { get; set; }
        }

        /// <summary>
        /// Registra o evento e o grava no log da replicação.
        /// </summary>
        private void registrarAviso(TipoRegistroEvento tipo, string mensagem)
        {
            // The same message text goes first to the system event register under the given type
            // and then to the replication log category, so the two records always carry identical
            // wording.
            Sistema.RegistrarEvento(tipo, mensagem);
            Util.GerarLog(TiposLog.Replicacao, mensagem);
        }

        /// <summary>
        /// Consulta da retaguarda (PFWin) que traz os registros da tabela; sem ids, a tabela inteira.
        /// Null para tabela que não é replicada da retaguarda para o caixa.
        /// </summary>
        public string ObterInstrucao(string tabela, string[] ids)
        {
            // The match is on the exact table name and is case-sensitive, so a name that differs
            // in case or has surrounding spaces falls through to default. Each case hands the ids
            // array to its builder unchanged, and that builder decides how null or empty ids are
            // turned into SQL.
            switch (tabela)
            {
                case "COMBUSTIVEL": return obterInstrucaoCombustivel(ids);
                case "PRODUTO_NIVEL1": return obterInstrucaoProdutoNivel1(ids);
                case "SERVICO_NIVEL1": return obterInstrucaoServicoNivel1(ids);
                case "PRODUTO_NIVEL2": return obterInstrucaoProdutoNivel2(ids);
                case "PRODUTO": return obterInstrucaoProduto(ids);
                case "PRAZO": return obterInstrucaoPrazo(ids);
                case "GRUPO_PRECO": return obterInstrucaoGrupoPreco(ids);
                case "PESSOA": return obterInstrucaoPessoa(ids);
                case "PESSOA_PF": return obterInstrucaoPessoaFisica(ids);
                case "PESSOA_PJ": return obterInstrucaoPessoaJuridica(ids);
                case "FUNCIONARIO": return obterInstrucaoFuncionario(ids);
                case "CONVENIADO": return obterInstrucaoConveniado(ids);
                case "PRM_ATR_LOGICO": return obterInstrucaoParametroAtributoLogico(ids);
                case "PRM_ATR_LOGICO_PESSOA": return obterInstrucaoValorParametroPessoa(ids);
                case "TIPO_TANQUE": return obterInstrucaoTipoTanque(ids);
                case "LEITURA_TIPO_TANQUE": return obterInstrucaoLeituraTipoTanque(ids);
                case "TANQUE": return obterInstrucaoTanque(ids);
                case "LEITURA_TANQUE": return obterInstrucaoLeituraTanque(ids);
                case "COBERTURA": return obterInstrucaoCobertura(ids);
                case "BICO": return obterInstrucaoBico(ids);
                case "VEICULO": return obterInstrucaoVeiculo(ids);
                case "VEICULO_TIPO_COM": return obterInstrucaoVeiculoTipoCombustivel(ids);
                case "PRM_ATR_LOGICO_VEICULO": return obterInstrucaoValorParametroVeiculo(ids);
                case "COD_BARRA": return obterInstrucaoCodigoBarra(ids);
                case "PRECO_COMB": return obterInstrucaoPrecoCombustivel(ids);
                case "PRECO_ESPECIAL": return obterInstrucaoPrecoEspecial(ids);
                case "BANCO": return obterInstrucaoBanco(ids);
                case "CONTA_CORRENTE": return obterInstrucaoContaCorrente(ids);
                case "GERENCIADOR_TEF": return obterInstrucaoGerenciadorTEF(ids);
                case "CARTAO": return obterInstrucaoCartao(ids);
                case "CARTAO_MAGNETICO": return obterInstrucaoCartaoMagnetico(ids);
                case "ENDERECO": return obterInstrucaoEndereco(ids);
                case "TB_COMBO_GRUPO": return obterInstrucaoComboGrupo(ids);
                case "TB_COMBO_GRUPO_ITEM": return obterInstrucaoComboGrupoItem(ids);
                case "TIPO_COMBUSTIVEL": return obterInstrucaoTipoCombustivel(ids);
                case "COD_BARRA_PRODUTO": return obterInstrucaoCodigoBarraProduto(ids);
                case "PRECO_COMB_BICO": return obterInstrucaoPrecoCombustivelBico(ids);
                case "CIDADE": return obterInstrucaoCidade(ids);
                case "PAIS": return obterInstrucaoPais(ids);
                case "TELEFONE": return obterInstrucaoTelefone(ids);
                case "EMAIL": return obterInstrucaoEmail(ids);
                case "SERVICO": return obterInstrucaoServico(ids);
                case "EMPRESA": return obterInstrucaoEmpresa(ids);
                case "PDV": return obterInstrucaoPDV(ids);
                case "PDA": return obterInstrucaoPDA(ids);
                case "COMPONENTE": return obterInstrucaoComponente(ids);
                case "CHEQUE_PRE_AVISTA": return obterInstrucaoCheque(ids);
                case "CHEQUE_SEMFUNDO": return obterInstrucaoChequeDevolvido(ids);
                case "ALINEAS": return obterInstrucaoAlineas(ids);
                case "REQUISICAO": return obterInstrucaoRequisicao(ids);
                case "HAVER_ADIANTAMENTO": return obterInstrucaoHaverAdiantamento(ids);
                case "BOLETO": return obterInstrucaoBoleto(ids);
                case "EXTRATO": return obterInstrucaoExtrato(ids);
                case "NF_ELETRONICA": return obterInstrucaoNFEletronica(ids);
                case "NF_MODELO1": return obterInstrucaoNFModelo1(ids);
                case "PARCELA_CREDIARIO": return obterInstrucaoParcelaCrediario(ids);
                case "CARTA_FRETE": return obterInstrucaoCartaFrete(ids);
                case "RETIRADA_TIPO": return obterInstrucaoTipoRetirada(ids);
                case "TIPO_MODALIDADE_CAIXA": return obterInstrucaoTipoModalidadeCaixa(ids);
                case "MOVIMENTO_ENC": return obterInstrucaoMovimentoEncerrantes(ids);
                case "DESPESA_NIVEL1": return obterInstrucaoDespesaNivel1(ids);
                case "DESPESA_NIVEL2": return obterInstrucaoDespesaNivel2(ids);
                case "DESPESA_NIVEL3": return obterInstrucaoDespesaNivel3(ids);
                case "RECEITA": return obterInstrucaoTipoReceita(ids);
                case "PERFIL_EMPRESA_EMPRESA": return obterInstrucaoPerfilEmpresa(ids);
                case "PERFIL_REDE": return obterInstrucaoPerfilRede(ids);
                case "RESTR_CLIENTE_ABAST": return obterInstrucaoRestricaoPessoa(ids);
                case "REDE_ADMINISTRADORA_CARTAO": return obterInstrucaoRedeAdministradoraCartao(ids);
                case "BANDEIRA_CARTAO": return obterInstrucaoBandeiraCartao(ids);
                case "ESTOQUE_PRODUTO": return obterInstrucaoEstoqueProduto(ids);
                case "PRODUTO_NIVEL1_COBERTURA": return obterInstrucaoProdutoNivel1Cobertura(ids);
                case "BOMBA": return obterInstrucaoBomba(ids);
                case "GRUPO_PRECO_PESSOA": return obterInstrucaoGrupoPrecoPessoa(ids);
                case "MEDICAO_FISICA": return obterInstrucaoMedicaoFisica(ids);
                case "DISTRIBUICAO_TANQUE": return obterInstrucaoDistribuicaoTanque(ids);
                case "SUB_TIPO_PRAZO": return obterInstrucaoSubtipoPrazo(ids);
                case "LACRE_BOMBA": return obterInstrucaoLacreBomba(ids);
                case "LOCAL_ESTOQUE": return obterInstrucaoLocalEstoque(ids);
                case "LOCAL_ESTOQUE_PRODUTO": return obterInstrucaoLocalEstoqueProduto(ids);
                case "TRANSFERENCIA_ESTOQUE": return obterInstrucaoTransferenciaEstoque(ids);
                case "REGIME_TRIBUTARIO": return obterInstrucaoRegimeTributario(ids);
                case "REGIME_TRIBUTARIO_ALIQUOTA": return obterInstrucaoRegimeTributarioAliquota(ids);
                case "CFOP": return obterInstrucaoCFOP(ids);
                case "NATUREZA_OPERACAO": return obterInstrucaoNaturezaOperacao(ids);
                case "PERFIL_IBPT": return obterInstrucaoPerfilIBPT(ids);
                case "ALIQUOTAS_IBPT": return obterInstrucaoAliquotasIBPT(ids);
                case "MODELO_DOC_FISCAL_ACOBERTAMENTO": return obterInstrucaoModeloDocumentoFiscalAcobertamento(ids);
                case "PRM_INTEGRACAO": return obterInstrucaoParametroIntegracaoSistema(ids);
                case "PRM_INTEGRACAO_VALOR": return obterInstrucaoValorParametroIntegracaoSistema(ids);
                case "CHEQUE_MODELO_IMPRESSAO": return obterInstrucaoChequeModeloImpressao(ids);
                case "FILA_PRODUCAO": return obterInstrucaoFilaProducao(ids);
                case "LISTA_SERVICOS": return obterInstrucaoListaServicos(ids);
                case "ENCERRANTE_BICO": return obterInstrucaoEncerranteBico(ids);
                case "MAQUINA_CARTAO": return obterInstrucaoMaquinaCartao(ids);
                case "ESTOQUE_INICIO_DIA": return obterInstrucaoEstoqueInicialDia(ids);
                case "PRIMEIRO_DOC_ECF_DIA": return obterInstrucaoPrimeiroDocumentoECFDia(ids);
                case "COMPRA": return obterInstrucaoCompra(ids);
                case "ITEM_COMPRA": return obterInstrucaoItemCompra(ids);
                case "PEDIDO_LEITURA_TANQUES": return obterInstrucaoPedidoLeituraTanques(ids);
                case "CODIGO_ANP": return obterInstrucaoCodigoANP(ids);
                case "CONTR_ENCERRANTES_PAF": return obterInstrucaoControleEncerrantesPAF(ids);
                case "EXECUTAVEIS": return obterInstrucaoArquivoDownload(ids);
                case "MOTIVOS_DESONERACAO_ICMS": return obterInstrucaoMotivoDesoneracaoICMS(ids);
                case "TB_COMBO_MIX": return obterInstrucaoComboMix(ids);
                case "DELIVERY": return obterInstrucaoDelivery(ids);
                case "IPP_KMV": return obterInstrucaoKMV(ids);
                case "IPP_COMBUSTIVEL": return obterInstrucaoIppCombustivel(ids);
                case "COMB_SUJ_TRIB_MONOFASICA": return obterInstrucaoCombSujTribMonofasica(ids);
                case "COMBUSTIVEL_EMPRESA": return obterInstrucaoCombustivelEmpresa(ids);
                case "COMBUSTIVEL_IMPORTADOR_PRODUTOR": return obterInstrucaoCombustivelImportadorProdutor(ids);
                case "MAQUINA_SMART_POS": return obterInstrucaoMaquinaSmartPOS(ids);
                case "PRM_ATR_LOGICO_MAQ_SMART_POS": return obterInstrucaoValorParametroMaquinaSmartPOS(ids);
                case "CONFIG_AUTOATENDIMENTO": return obterInstrucaoConfigAutoatendimento(ids);
                case "PRM_ATR_LOGICO_CONFIG_AUTOATEND": return obterInstrucaoParametroAtributoLogicoConfiguracaoAutoatendimento(ids);
                case "SAT": return obterInstrucaoSAT(ids);
                case "ALIQUOTA_CBS_IBS_UF": return obterInstrucaoCBSIBS(ids);
                case "ALIQUOTA_CBS_IBS_UF_DIF": return obterInstrucaoCBSIBSDiferido(ids);
                // A null return means the table has no back-office query here; ObterInstrucoes
                // reads it as "nothing to fetch" and leaves that table out. A null tabela also
                // lands here, because switching on a null string selects default.
                default: return null;
            }
        }

        /// <summary>
        /// Consultas que trazem os registros das tarefas (colunas TABELA e CHAVE_PRIMARIA), uma por tabela,
        /// cada uma precedida do nome da tabela, para que ObterDados nomeie a tabela do DataSet.
        /// </summary>
        public string ObterInstrucoes(DataTable tarefas)
        {
            // Returns the same empty string that joining an empty instruction list would give, so
            // callers see one "nothing to do" value either way.
            if (tarefas == null)
                return string.Empty;

            List<string> instrucoes = new List<string>();
            // Grouping by the TABELA column merges several task rows for one table into a single
            // query. A DBNull TABELA reads as null through Field<string>; that group then gets no
            // query, because ObterInstrucao returns null for it.
            foreach (var grupo in tarefas.Rows.Cast<DataRow>().GroupBy(r => r.Field<string>("TABELA")))
            {
                // Blank or whitespace-only keys are dropped and repeats removed with ordinal
                // comparison, so the task keys "5", " ", "5", "7" become the array ["5", "7"].
                string[] ids = grupo.Select(r => r.Field<string>("CHAVE_PRIMARIA")).Where(id => !Util.IsNullOrTrimEmpty(id)).Distinct().ToArray();
                // When every key of a table is blank, ObterInstrucao is not called at all. Without
                // this check an empty ids array would be passed, and the summary of ObterInstrucao
                // says that reads the whole table.
                string instrucao = ids.Length > 0 ? ObterInstrucao(grupo.Key, ids) : null;
                // An empty query is also skipped. A kept query is prefixed with its table name and
                // the separator, e.g. "PRODUTO" + separator + query, so that the receiver can name
                // the DataSet table from it.
                if (!Util.IsNullOrTrimEmpty(instrucao))
                    instrucoes.Add(grupo.Key + Replicador.SeparadorNomeTabela + instrucao);
            }
            // The per-table pieces are joined with the communication separator; the order follows
            // the first appearance of each table among the task rows, since GroupBy keeps that
            // order.
            return string.Join(Replicador.ComunicacaoRetaguarda.SeparadorComandos, instrucoes);
        }

        /// <summary>
        /// Comando que reserva a quantidade de ids no generator da tabela no PFWin e devolve o último.
        /// </summary>
        private string criarComandoObterProximoIdTabela(string tabela, int quantidade = 1)
        {
            // In Firebird, GEN_ID with a step of quantidade advances the sequence by that amount
            // and returns the new value, which is the last id of the reserved block. For example,
            // for CHEQUE_EMITIDO the sequence is named GEN_CHEQUE_EMITIDO_ID; if it stands at 107
            // and quantidade is 3, the command returns 110 and ids 108 to 110 are reserved. A step
            // of 0 would read the current value without advancing it. RDB$DATABASE has exactly one
            // row, so the command yields a single value.
            return string.Format("SELECT GEN_ID(GEN_{0}_ID, {1}) FROM RDB$DATABASE", tabela, quantidade);
        }

        /// <summary>
        /// Condição final das consultas de pessoas (alias da tabela PESSOA): todas as pessoas.
        /// </summary>
        private string obterClausulaWherePessoa(string alias)
        {
            // Since PESSOA_ID is the row's key, this condition keeps every row and gives the query
            // builders a WHERE clause to end on. For example, alias "P" yields "P.PESSOA_ID IS NOT
            // NULL".
            return alias + ".PESSOA_ID IS NOT NULL";
        }

        /// <summary>
        /// Condição final da consulta de contas correntes (alias da tabela): todas as contas.
        /// </summary>
        private string obterClausulaWhereContaCorrente(string alias)
        {
            // Works the same way as the person clause: the condition keeps every account, so alias
            // "C" yields "C.CONTA_CORRENTE_ID IS NOT NULL".
            return alias + ".CONTA_CORRENTE_ID IS NOT NULL";
        }
    }
}
