/*
 * Sends each replicated row from the cash register's Firebird data to the handler for its table,
 * and fills in the row's key first when the caller passed none. Processar upper-cases the table
 * name and switches on it. It builds the key from the row's leading columns, joining them with '|'
 * when the key has several, and returns that key to the caller through the ref parameter. For
 * pump, nozzle, tank and fuel rows the handler gets a true flag and a text file copy is written.
 * That happens only outside initial replication and when the GeracaoBDDispensadores special
 * feature is active. processarPedidoLeituraTanques stores a tank-reading request through the
 * NHibernate session, flushes it, and then sends an UPDATE for the source row through
 * Replicador.ComunicacaoRetaguarda.
 */
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Utils;
using Melnorel.RenlaZa.RetaguardaWeb;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.XPath;

namespace Melnorel.RenlaZa.Replicador.Business
{
  /// <summary>
  /// Classe com métodos para tratar as rotinas de acesso ao sistema da Retaguarda Web.
  /// Esta classe foi feita para separar as operações para o caixa ou para a RetaguardaWeb
  /// </summary>
  public partial class CaixaRetaguarda
  {
    #region Processamento
    /// <summary>
    /// Processa a replicação gerada pelo caixa para a retaguarda
    /// </summary>
    /// <param name="dadosPF">Dados do registro no Firebird</param>
    /// <param name="nomeTabela">Tabela do registro</param>
    /// <param name="id">ID do registro</param>
    /// <param name="tipo">Tipo de acao</param>
    /// <remarks>
    /// Cada tabela possui o seu método de processamento
    /// </remarks>
    public void Processar(DataRow dadosPF, string nomeTabela, ref string id, TiposOperacaoReplicacao tipo)
    {
      // Case labels are all upper case, so upper-casing here lets "bico" or "Bico" reach the BICO
      // branch. Only the local copy of the parameter changes; the caller's string stays as it was.
      nomeTabela = nomeTabela.ToUpper();

      // Each branch follows the same pattern. It derives a key only when id is null or blank and a
      // row is present, then calls the handler for that table. When dadosPF is null, as a delete
      // may arrive, id stays exactly as passed in, so the caller must supply it. Because id is
      // passed by ref, the derived key is written back to the caller.
      switch (nomeTabela)
      {
        case "TIPO_COMBUSTIVEL":
          // Single-column keys use the first column's text. A row whose first column holds 42
          // gives id "42".
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarTipoCombustivel(dadosPF, id, tipo);
          break;
        case "COMBUSTIVEL":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          // Initial replication, or an inactive GeracaoBDDispensadores feature, takes the plain
          // path: the handler gets false and no text file is written. Only the else branch does
          // both.
          if (Replicador.ProcessandoReplicacaoInicial || !Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.GeracaoBDDispensadores))
          {
            processarCombustivel(dadosPF, id, tipo, false);
          }
          else
          {
            // The handler runs before the text file write. If the handler throws, no line is
            // written to the file for this change.
            processarCombustivel(dadosPF, id, tipo, true);
            // The text file goes in the executable's folder, and the literal passed names the
            // table for that write. The BICO, TANQUE and BOMBA branches repeat this same two-step
            // order.
            replicarNoArquivoTXT(tipo, id, dadosPF, Util.PastaExecutavel, "COMBUSTIVEL");
          }
          break;
        case "PRODUTO_NIVEL1":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarProdutoNivel1(dadosPF, id, tipo);
          break;
        case "SERVICO_NIVEL1":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarServicoNivel1(dadosPF, id, tipo);
          break;
        case "PRODUTO_NIVEL2":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarProdutoNivel2(dadosPF, id, tipo);
          break;
        case "PRODUTO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarProduto(dadosPF, id, tipo);
          break;
        case "PRAZO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarPrazo(dadosPF, id, tipo);
          break;
        case "GRUPO_PRECO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarGrupoPreco(dadosPF, id, tipo);
          break;
        case "PESSOA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarPessoa(dadosPF, id, tipo);
          break;
        case "PESSOA_PF":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarPessoaFisica(dadosPF, id, tipo);
          break;
        case "PESSOA_PJ":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarPessoaJuridica(dadosPF, id, tipo);
          break;
        case "FUNCIONARIO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarFuncionario(dadosPF, id, tipo);
          break;
        case "CONVENIADO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarConveniado(dadosPF, id, tipo);
          break;
        case "PRM_ATR_LOGICO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarParametroAtributoLogico(dadosPF, id, tipo);
          break;
        case "PRM_ATR_LOGICO_PESSOA":
          // Two-column keys are joined with a pipe. First columns 7 and 3 give "7|3". Handlers for
          // these tables receive that composite string, not a single number.
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarValorParametroPessoa(dadosPF, id, tipo);
          break;
        case "TIPO_TANQUE":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarTipoTanque(dadosPF, id, tipo);
          break;
        case "LEITURA_TIPO_TANQUE":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarLeituraTipoTanque(dadosPF, id, tipo);
          break;
        case "TANQUE":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          // The condition is the same as in the COMBUSTIVEL branch, so tank changes reach the text
          // file under exactly the same circumstances as fuel changes.
          if (Replicador.ProcessandoReplicacaoInicial || !Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.GeracaoBDDispensadores))
          {
            processarTanque(dadosPF, id, tipo, false);
          }
          else
          {
            processarTanque(dadosPF, id, tipo, true);
            replicarNoArquivoTXT(tipo, id, dadosPF, Util.PastaExecutavel, "TANQUE");
          }
          break;
        case "LEITURA_TANQUE":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarLeituraTanque(dadosPF, id, tipo);
          break;
        case "COBERTURA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarCobertura(dadosPF, id, tipo);
          break;
        case "BICO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          // Nozzle rows use the same rule: during initial replication they never go to the text
          // file, whatever the feature setting.
          if (Replicador.ProcessandoReplicacaoInicial || !Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.GeracaoBDDispensadores))
          {
            processarBico(dadosPF, id, tipo, false);
          }
          else
          {
            processarBico(dadosPF, id, tipo, true);
            replicarNoArquivoTXT(tipo, id, dadosPF, Util.PastaExecutavel, "BICO");
          }          
          break;
        case "VEICULO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarVeiculo(dadosPF, id, tipo);
          break;
        case "VEICULO_TIPO_COM":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarVeiculoTipoCombustivel(dadosPF, id, tipo);
          break;
        case "PRM_ATR_LOGICO_VEICULO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarValorParametroVeiculo(dadosPF, id, tipo);
          break;
        case "COD_BARRA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarCodigoBarra(dadosPF, id, tipo);
          break;
        case "COD_BARRA_PRODUTO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarCodigoBarraProduto(dadosPF, id, tipo);
          break;
        case "PRECO_COMB":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarPrecoCombustivel(dadosPF, id, tipo);
          break;
        case "PRECO_ESPECIAL":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarPrecoEspecial(dadosPF, id, tipo);
          break;
        case "BANCO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarBanco(dadosPF, id, tipo);
          break;
        case "CONTA_CORRENTE":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarContaCorrente(dadosPF, id, tipo);
          break;
        case "GERENCIADOR_TEF":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarGerenciadorTEF(dadosPF, id, tipo);
          break;
        case "CARTAO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarCartao(dadosPF, id, tipo);
          break;
        case "CARTAO_MAGNETICO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarCartaoMagnetico(dadosPF, id, tipo);
          break;
        case "ENDERECO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarEndereco(dadosPF, id, tipo);
          break;
        case "CIDADE":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarCidade(dadosPF, id, tipo);
          break;
        case "PAIS":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarPais(dadosPF, id, tipo);
          break;
        case "TELEFONE":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarTelefone(dadosPF, id, tipo);
          break;
        case "EMAIL":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarEmail(dadosPF, id, tipo);
          break;
        case "SERVICO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarServico(dadosPF, id, tipo);
          break;
        case "EMPRESA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarEmpresa(dadosPF, id, tipo);
          break;
        case "PDV":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarPDV(dadosPF, id, tipo);
          break;
        case "PDA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarPDA(dadosPF, id, tipo);
          break;
        case "COMPONENTE":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarComponente(dadosPF, id, tipo);
          break;
        case "CHEQUE_PRE_AVISTA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarCheque(dadosPF, id, tipo);
          break;
        case "CHEQUE_SEMFUNDO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarChequeDevolvido(dadosPF, id, tipo);
          break;
        case "ALINEAS":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarAlineas(dadosPF, id, tipo);
          break;
        case "REQUISICAO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarRequisicao(dadosPF, id, tipo);
          break;
        case "HAVER_ADIANTAMENTO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarHaverAdiantamento(dadosPF, id, tipo);
          break;
        case "BOLETO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarBoleto(dadosPF, id, tipo);
          break;
        case "EXTRATO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarExtrato(dadosPF, id, tipo);
          break;
        case "NF_ELETRONICA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarNFEletronica(dadosPF, id, tipo);
          break;
        case "NF_MODELO1":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarNFModelo1(dadosPF, id, tipo);
          break;
        case "PARCELA_CREDIARIO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}|{2}", dadosPF[0], dadosPF[1], dadosPF[2]);
          processarParcelaCrediario(dadosPF, id, tipo);
          break;
        case "CARTA_FRETE":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarCartaFrete(dadosPF, id, tipo);
          break;
        case "RETIRADA_TIPO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarTipoRetirada(dadosPF, id, tipo);
          break;
        case "TIPO_MODALIDADE_CAIXA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarTipoModalidadeCaixa(dadosPF, id, tipo);
          break;
        case "MOVIMENTO_ENC":
          // No key is derived here, and neither id nor the operation type is passed on. The
          // handler receives only the row, so a null dadosPF reaches it unchanged.
          processarMovimentoEncerrantes(dadosPF);
          break;
        case "DESPESA_NIVEL1":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarDespesaNivel1(dadosPF, id, tipo);
          break;
        case "DESPESA_NIVEL2":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarDespesaNivel2(dadosPF, id, tipo);
          break;
        case "DESPESA_NIVEL3":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarDespesaNivel3(dadosPF, id, tipo);
          break;
        case "RECEITA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarTipoReceita(dadosPF, id, tipo);
          break;
        case "PERFIL_EMPRESA_EMPRESA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarPerfilEmpresa(dadosPF, id, tipo);
          break;
        case "PERFIL_REDE":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarPerfilRede(dadosPF, id, tipo);
          break;
        case "RESTR_CLIENTE_ABAST":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarRestricaoPessoa(dadosPF, id, tipo);
          break;
        case "REDE_ADMINISTRADORA_CARTAO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarRedeAdministradoraCartao(dadosPF, id, tipo);
          break;
        case "BANDEIRA_CARTAO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarBandeiraCartao(dadosPF, id, tipo);
          break;
        case "ESTOQUE_PRODUTO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarEstoqueProduto(dadosPF, id, tipo);
          break;
        case "PRODUTO_NIVEL1_COBERTURA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}|{2}", dadosPF[0], dadosPF[1], dadosPF[2]);
          processarProdutoNivel1Cobertura(dadosPF, id, tipo);
          break;
        case "BOMBA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          // Pump rows follow the same gate as fuel, tank and nozzle rows. These four tables are
          // the only ones that can write to the text file.
          if (Replicador.ProcessandoReplicacaoInicial || !Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.GeracaoBDDispensadores))
          {
            processarBomba(dadosPF, id, tipo, false);
          }
          else
          {
            processarBomba(dadosPF, id, tipo, true);
            replicarNoArquivoTXT(tipo, id, dadosPF, Util.PastaExecutavel, "BOMBA");
          }
          break;
        case "GRUPO_PRECO_PESSOA":
          // Price-group-per-person keys join the first four columns. Values 2, 10, 3 and 1 give
          // "2|10|3|1".
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}|{2}|{3}", dadosPF[0], dadosPF[1], dadosPF[2], dadosPF[3]);
          processarGrupoPrecoPessoa(dadosPF, id, tipo);
          break;
        case "MEDICAO_FISICA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarMedicaoFisica(dadosPF, id, tipo);
          break;
        case "DISTRIBUICAO_TANQUE":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarDistribuicaoTanque(dadosPF, id, tipo);
          break;
        case "SUB_TIPO_PRAZO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarSubtipoPrazo(dadosPF, id, tipo);
          break;
        case "LACRE_BOMBA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarLacreBomba(dadosPF, id, tipo);
          break;
        case "LOCAL_ESTOQUE":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarLocalEstoque(dadosPF, id, tipo);
          break;
        case "LOCAL_ESTOQUE_PRODUTO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarLocalEstoqueProduto(dadosPF, id, tipo);
          break;
        case "TRANSFERENCIA_ESTOQUE":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarTransferenciaEstoque(dadosPF, id, tipo);
          break;
        case "REGIME_TRIBUTARIO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarRegimeTributario(dadosPF, id, tipo);
          break;
        case "REGIME_TRIBUTARIO_ALIQUOTA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarRegimeTributarioAliquota(dadosPF, id, tipo);
          break;
        case "CFOP":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}", dadosPF[0], dadosPF[1]);
          processarCFOP(dadosPF, id, tipo);
          break;
        case "NATUREZA_OPERACAO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarNaturezaOperacao(dadosPF, id, tipo);
          break;
        case "PERFIL_IBPT":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
          {
            // Checking Columns.Contains first means rows without a PERFIL_IBPT_ID column skip that
            // column and use VERSAO instead. A null or zero id also falls back. An id of 12 gives
            // "12". Otherwise id becomes the VERSAO text, and a missing VERSAO value reaches the
            // handler as whatever Replicador.Field returns.
            if (dadosPF.Table.Columns.Contains("PERFIL_IBPT_ID") && Replicador.Field<int?>(dadosPF, "PERFIL_IBPT_ID").GetValueOrDefault() > 0)
              id = Replicador.Field<int>(dadosPF, "PERFIL_IBPT_ID").ToString();
            else
              id = Replicador.Field<string>(dadosPF, "VERSAO");
          }
          processarPerfilIBPT(dadosPF, id, tipo);
          break;
        case "ALIQUOTAS_IBPT":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
          {
            // The same fallback applies here. With no positive ALIQUOTAS_IBPT_ID, the key becomes
            // UF|TIPO|CODIGO|EX, and each null number becomes 0. UF "MG", TIPO null, CODIGO 2710
            // and EX null give "MG|0|2710|0".
            if (dadosPF.Table.Columns.Contains("ALIQUOTAS_IBPT_ID") && Replicador.Field<int?>(dadosPF, "ALIQUOTAS_IBPT_ID").GetValueOrDefault() > 0)
              id = Replicador.Field<int>(dadosPF, "ALIQUOTAS_IBPT_ID").ToString();
            else
              id = string.Format("{0}|{1}|{2}|{3}", Replicador.Field<string>(dadosPF, "UF"), Replicador.Field<int?>(dadosPF, "TIPO").GetValueOrDefault(), Replicador.Field<int?>(dadosPF, "CODIGO").GetValueOrDefault(), Replicador.Field<int?>(dadosPF, "EX").GetValueOrDefault());
          }
          processarAliquotasIBPT(dadosPF, id, tipo);
          break;
        case "MODELO_DOC_FISCAL_ACOBERTAMENTO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarModeloDocumentoFiscalAcobertamento(dadosPF, id, tipo);
          break;
        case "PRM_INTEGRACAO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarParametroIntegracaoSistema(dadosPF, id, tipo);
          break;
        case "PRM_INTEGRACAO_VALOR":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarValorParametroIntegracaoSistema(dadosPF, id, tipo);
          break;
        case "CHEQUE_MODELO_IMPRESSAO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarChequeModeloImpressao(dadosPF, id, tipo);
          break;
        case "FILA_PRODUCAO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarFilaProducao(dadosPF, id, tipo);
          break;
        case "LISTA_SERVICOS":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarListaServicos(dadosPF, id, tipo);
          break;
        case "ENCERRANTE_BICO":
          // ENCERRANTE_BICO never derives a key, so its handler gets id exactly as the caller
          // passed it, which may be blank.
          processarEncerranteBico(dadosPF, id, tipo);
          break;
        case "MAQUINA_CARTAO":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarMaquinaCartao(dadosPF, id, tipo);
          break;
        case "ESTOQUE_INICIO_DIA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = string.Format("{0}|{1}|{2}", dadosPF[0], dadosPF[1], dadosPF[2]);
          processarEstoqueInicialDia(dadosPF, id, tipo);
          break;
        case "PRIMEIRO_DOC_ECF_DIA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarPrimeiroDocumentoECFDia(dadosPF, id, tipo);
          break;
        case "COMPRA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarCompra(dadosPF, id, tipo);
          break;
        case "ITEM_COMPRA":
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarItemCompra(dadosPF, id, tipo);
          break;
        case "PEDIDO_LEITURA_TANQUES":
          // The tank-reading request key is the first column's text. The handler below parses it
          // back to an integer for its lookup.
          if (Util.IsNullOrTrimEmpty(id) && dadosPF != null)
            id = dadosPF[0].ToString();
          processarPedidoLeituraTanques(dadosPF, id, tipo);
          break;
        default:
          // An unknown table is only logged with its upper-cased name. No handler runs, id is left
          // untouched and no exception is raised, so the caller cannot tell this case apart from
          // success.
          Util.GerarLog(TiposLog.ERRO, "ERRO: Tabela desconhecida: " + nomeTabela);
          break;
      }
    }
    #endregion

    /// <summary>
    /// Inserts, updates or deletes the back-office PedidoLeituraTanques matching id. After a write
    /// it sets STATUS to 1 on the source row for the current company. Deletes never send that
    /// UPDATE.
    /// </summary>
    private void processarPedidoLeituraTanques(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
    {
        // The lookup matches PFWinId against id parsed as an integer. UniqueResult returns null
        // when nothing matches, and NHibernate throws if more than one record shares that PFWinId.
        var pedido = Sessao.CreateCriteria<PedidoLeituraTanques>()
              .Add(NHibernate.Criterion.Restrictions.Eq("PFWinId", Util.ToInt32(id)))
              .UniqueResult<PedidoLeituraTanques>();
        // Whether a record already exists decides two things: Save versus Update on writes, and
        // whether a delete has anything to remove.
        var editando = pedido != null;

        // This flag stays false on the delete path. That keeps the status UPDATE from running for
        // a row that no longer exists in the back office.
        var houveRegistroAlteradoOuIncluido = false;

        if (tipo == TiposOperacaoReplicacao.Excluir)
        {
            if (!editando)
            {
                // Deleting a request the back office never stored does nothing. The method returns
                // before Flush, so the session is left as it was.
                return;
            }
            
            // The record is only marked for deletion in the session here. The Flush below performs
            // the delete in the database.
            Sessao.Delete(pedido);
        }
        else
        {
            // The existing record is reused when found, so an update keeps its back-office
            // identity while its fields are overwritten from the row.
            pedido = pedido ?? new PedidoLeituraTanques();
            // PFWinId comes from the row's PEDIDO_LEITURA_TANQUES_ID column, not from id. On a
            // fresh insert this is what later lookups by id will match against.
            pedido.PFWinId = Replicador.Field<int>(dadosPF, "PEDIDO_LEITURA_TANQUES_ID");
            pedido.DataHoraPedido = Replicador.Field<DateTime>(dadosPF, "DATA_PEDIDO");
            pedido.SolicitanteNumerico = Replicador.Field<short>(dadosPF, "SOLICITANTE");
            // CODIGO_TANQUE is read as nullable, so a request without a specific tank keeps a null
            // tank code instead of failing.
            pedido.CodigoTanque = Replicador.Field<int?>(dadosPF, "CODIGO_TANQUE");
            // Every insert or update resets the situation to Pendente, including re-replication of
            // a request the back office had already moved on.
            pedido.Situacao = SituacoesLeituraTanques.Pendente;

            // Set for both insert and update, so either one triggers the status UPDATE after the
            // flush.
            houveRegistroAlteradoOuIncluido = true;

            if (!editando)
            {
                // Save is used only for new records, and Update only for ones loaded above.
                // Calling Update on a new object would have no row to update.
                Sessao.Save(pedido);
            }
            else
            { 
                Sessao.Update(pedido);
            }
        }

        // Flushing before the UPDATE makes the back-office insert, update or delete hit the
        // database before the source row is changed. If the flush throws, the source row keeps its
        // old STATUS.
        Sessao.Flush();

        if (houveRegistroAlteradoOuIncluido)
        {
            // The statement is built with string.Format from integers: the literal 1, the current
            // connection's company id and the PFWinId just stored. The company filter limits the
            // change to this register's company, because request ids alone may repeat across
            // companies.
            var comando = string.Format("UPDATE PEDIDO_LEITURA_TANQUES SET STATUS={0} WHERE EMPRESA_ID={1} AND PEDIDO_LEITURA_TANQUES_ID={2}",
                (short)1, Replicador.RegistroConexaoAtual.IdEmpresa, pedido.PFWinId);
            // The single command is sent as a one-element list through the transactional executor
            // of Replicador.ComunicacaoRetaguarda. It is separate from the NHibernate session's
            // own work.
            Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(new List<string> { comando });
        }
    }
  }
}
