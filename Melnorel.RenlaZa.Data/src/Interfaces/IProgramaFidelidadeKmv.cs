/*
 * Contract for a loyalty program tied to each sale's life cycle. It covers an item-level and a
 * sale-level step during the sale, reversal of redemption per item or per sale, reversal of
 * accumulation per sale, printed coupon lines, and reloading stored loyalty data back onto a
 * Venda.
 */
using Melnorel.RenlaZa.Data.Enum;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.Interfaces
{
    /// <summary>
    /// The two ExecutarOperacoesDuranteVenda overloads differ only by argument type, so passing an
    /// ItemVenda or a Venda picks the step. Sale cancellations take plain int ids, and when a
    /// caller omits tentarNovamente, false is compiled into the call.
    /// </summary>
    public interface IProgramaFidelidadeKmv
    {
        /// <summary>
        /// Método que executa algumas operações do programa de fidelidade que precisam ser realizadas a cada produto vendido.
        /// </summary>
        void ExecutarOperacoesDuranteVenda(ItemVenda itemVenda);

        /// <summary>
        ///  Método que executa algumas operações do programa de fidelidade que precisam ser realizadas no final da venda.
        /// </summary>
        void ExecutarOperacoesDuranteVenda(Venda venda);
        
        /// <summary>
        ///  Método que executa algumas operações do programa de fidelidade que precisam ser realizadas ao cancelar o item de uma venda.
        /// </summary>
        void ExecutarCancelamentoResgateItem(int itemVendaId);

        /// <summary>
        ///  Método que executa algumas operações do programa de fidelidade que precisam ser realizadas ao cancelar a compra de uma venda que foi finalizada com sucesso.
        /// </summary>
        void ExecutarCancelamentoResgateVenda(int vendaID, int pdvId, int empresaId, bool tentarNovamente = false);

        /// <summary>
        ///  Método que executa algumas operações do programa de fidelidade que precisam ser realizadas ao cancelar o acúmulo, quando o resgate foi finalizada com sucesso.
        /// </summary>
        void ExecutarCancelamentoAcumuloVenda(int vendaID, int pdvId, int empresaId, bool tentarNovamente = false);

        /// <summary>
        /// Gera as linhas referentes ao programa de fidelidade que tem de aparecer no cupom fiscal impresso.
        /// </summary>
        List<string> ObterInformacoesImpressaoCupomFiscal(Venda venda);

        /// <summary>
        ///  Consulta os dados de fidelidade armazendo no banco de dados e atribui de volta a venda.
        /// </summary>
        void RecuperarDadosProgramaFidelidadeKmv(Venda venda);
    }
}
