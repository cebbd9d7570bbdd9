/*
 * Contract for a points-based loyalty integration. It covers a configuration check and start-up,
 * permission and scoring at sale start and end, and sending or reversing points singly, in batch
 * by period or Caixa, or in the background per PDV. It also supplies coupon lines and a display
 * name.
 */
using Melnorel.RenlaZa.Data.Enum;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.Interfaces
{
    public interface IProgramaFidelidade
    {
        ResultadoMetodo ValidarConfiguracao();
        ResultadoMetodo Iniciar();
        ResultadoMetodo AnalisarPermissaoPontuacao(Venda venda, bool inicioVenda);
        PontuacaoProgramaFidelidade ExecutarOperacoesInicioVenda(string cpfCnpj_jaInformado);
        PontuacaoProgramaFidelidade ExecutarOperacoesFimVenda(Venda venda, List<ItemVenda> itensPassiveisPontuacao, PontuacaoProgramaFidelidade dadosPontuacaoEmAndamento);
        /// <summary>
        /// Sending and reversal take PontuacaoProgramaFidelidade by ref, so an implementation can
        /// replace the caller's object, not only modify it.
        /// </summary>
        ResultadoMetodo EnviarPontuacao(ref PontuacaoProgramaFidelidade dadosPontuacao);
        ResultadoMetodo EnviarEstornoPontuacao(ref PontuacaoProgramaFidelidade dadosPontuacao);
        ResultadoMetodo EnviarPontuacaoEmLote(RetornoSelecaoPeriodo periodo, int numeroPDV);
        ResultadoMetodo EnviarPontuacaoEmLote(Caixa caixa);
        ResultadoMetodo ExecutarEnvioPeriodicoPontuacaoEmBackground(int numeroPDV);
        /// <summary>
        /// Verifica o tipo de Programa de Fidelidade de cada empresa.
        /// </summary>
        ProgramasFidelidade ObterTipoProgramaFidelidade();

        string ObterNomeFantasia();

        List<string> ObterTextoImpressaoCupomFiscal(PontuacaoProgramaFidelidade pontuacao);
    }
}
