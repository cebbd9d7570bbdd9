/*
 * Contexts in which a customer is validated, from identification at the start of a sale (0) to a
 * payment-method exchange (5).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FinalidadesValidacaoCliente
    {
        IdentificacaoClienteInicioVenda = 0,
        IdentificacaoTitularCheque = 1,
        TrocaClienteVenda = 2,
        Adiantamento_Vale = 3,
        CartaFrete = 4,
        TrocaFormasPagamento = 5,
        ApenasSelecionarCliente = 6,
        BuscaHaver = 7,
        /// <summary>
        /// IdentificarBeneficiarioVale, HaverAdiantamento and Adiantamento_Vale share the value 3,
        /// so a switch can carry only one case label for them.
        /// </summary>
        IdentificarBeneficiarioVale = Adiantamento_Vale,
        IdentificarComprador = IdentificacaoClienteInicioVenda,
        /// <summary>
        /// The explicit 10 and 11 leave 8 and 9 without a member, and PDV below equals
        /// NenhumaFinalidadeEspecifica, 11.
        /// </summary>
        IdentificarPessoaPossivelUsarNotaPrazo = 10,
        NenhumaFinalidadeEspecifica = 11,
        UtilizarCartaFrete = CartaFrete,
        LancamentoTelaCartaFrete = CartaFrete,
        RecebimentoPagamento = IdentificacaoTitularCheque,
        HaverAdiantamento = Adiantamento_Vale,
        IdentificacaoVenda = IdentificacaoClienteInicioVenda,
        PDV = NenhumaFinalidadeEspecifica,
        TrocaCliente = TrocaClienteVenda,
        /// <summary>
        /// Venda equals TrocaFormasPagamento, 5, not IdentificacaoClienteInicioVenda, 0.
        /// </summary>
        Venda = TrocaFormasPagamento
    }
}
