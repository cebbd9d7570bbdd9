/*
 * Declares shared enums and one delegate for the namespace: fields of the freight-card layout,
 * card currency, operations that may leave TEF pendencies, and the partial totalizers of a Z
 * reduction. The first three mostly rely on implicit numbering from 0, so a member's position is
 * its value. CamposCartaFrete runs 0 to 3 and TiposOperacaoOrigemPendenciaTEF runs 0 to 4.
 * TiposMoedaTEFDiscado gives Real 0 and DolarAmericano 1 but jumps Outra to 99, so a currency
 * added after DolarAmericano would take 2, not 100. TiposTotalizadorParcialReducaoZ numbers its
 * members explicitly from 1 to 19 and has no member for 0, so an unset field of that type holds a
 * value no member names.
 */
namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Valores de campos do layout de arquivo: 91 – Cartão de abastecimento veícular (carta frete) no formato magnético
    /// </summary>
    public enum CamposCartaFrete
    {
        /// <summary>
        /// Values are implicit: CodCliente 0, Numero 1, Peso 2, Valor 3. Inserting a member before
        /// another shifts every later value.
        /// </summary>
        CodCliente,
        Numero,
        Peso,
        Valor
    }

    /// <summary>
    /// Representa o tipos moedas suportadas por cartão
    /// </summary>
    public enum TiposMoedaTEFDiscado
    {
        /// <summary>
        /// Real
        /// </summary>
        Real,
        /// <summary>
        /// Dólar Americano
        /// </summary>
        DolarAmericano,
        /// <summary>
        /// Outro
        /// </summary>
        Outra = 99,
    }

    /// <summary>
    /// Representa o tipos de operação que pode gerar pendências TEF
    /// </summary>
    public enum TiposOperacaoOrigemPendenciaTEF
    {
        /// <summary>
        /// Venda
        /// </summary>
        Venda,
        /// <summary>
        /// Receita
        /// </summary>
        Receita,
        /// <summary>
        /// Quitacao
        /// </summary>
        Quitacao,
        /// <summary>
        /// TrocaFormasPgto
        /// </summary>
        TrocaFormasPgto,
        /// <summary>
        /// Outra
        /// </summary>
        Outra,
    }

    /// <summary>
    /// Referência aos totalizadores a cada operação realizada
    /// </summary>
    public enum TiposTotalizadorParcialReducaoZ
    {
        /// <summary>
        /// Impresso cupom fiscal em operações tributadas pelo ICMS
        /// </summary>
        TributadoICMS = 1,
        /// <summary>
        /// Impresso cupom fiscal em operações tributadas pelo ISSQN
        /// </summary>
        TributadoISSQN = 2,
        /// <summary>
        /// Impresso cupom fiscal em operações adicionais sobre as operações tributadas pelo ICMS
        /// </summary>
        SubstituicaoTributariaICMS = 3,
        /// <summary>
        /// Impresso cupom fiscal em operações adicionais sobre as operações tributadas pelo ISSQN
        /// </summary>
        SubstituicaoTributariaISSQN = 4,
        /// <summary>
        /// Impresso cupom fiscal em operações Isentas do ICMS
        /// </summary>
        IsentoICMS = 5,
        /// <summary>
        /// Impresso cupom fiscal em operações Isentas do ISSQN
        /// </summary>
        IsentoISSQN = 6,
        /// <summary>
        /// Impresso cupom fiscal em operações onde não há incidência do ICMS
        /// </summary>
        NaoIncidenteICMS = 7,
        /// <summary>
        /// Impresso cupom fiscal em operações onde não há incidência do ISSQN
        /// </summary>
        NaoIncidenteISSQN = 8,
        /// <summary>
        /// Recibo de Recebimento Não Fiscal emitido
        /// </summary>
        TotalOperacoesNaoFiscais = 9,
        /// <summary>
        /// Descontos concedidos sobre operações tributadas pelo ICMS
        /// </summary>
        TotalDescontosICMS = 10,
        /// <summary>
        /// Descontos concedidos sobre operações tributadas pelo ISSQN
        /// </summary>
        TotalDescontosISSQN = 11,
        /// <summary>
        /// Descontos concedidos sobre operações não fiscais
        /// </summary>
        TotalDescontosOperacoesNaoFiscais = 12,
        /// <summary>
        /// Acréscimos concedidos sobre operações tributadas pelo ICMS
        /// </summary>
        TotalAcrescimosICMS = 13,
        /// <summary>
        /// Acréscimos concedidos sobre operações tributadas pelo ISSQN
        /// </summary>
        TotalAcrescimosISSQN = 14,
        /// <summary>
        /// Acréscimos concedidos sobre operações não fiscais
        /// </summary>
        TotalAcrescimosOperacoesNaoFiscais = 15,
        /// <summary>
        /// Itens cancelados em operações tributados pelo ICMS
        /// </summary>
        TotalCancelamentosICMS = 16,
        /// <summary>
        /// Itens cancelados em operações tributados pelo ISSQN
        /// </summary>
        TotalCancelamentosISSQN = 17,
        /// <summary>
        /// Cancelamentos realizados em operações não fiscais
        /// </summary>
        TotalCancelamentosOperacoesNaoFiscais = 18,
        /// <summary>
        /// Total de IOF cobrado pelas administradoras
        /// </summary>
        TotalIOF = 19
    }

    /// <summary>
    /// Any parameterless method returning a string fits this delegate; nothing in the declaration
    /// fixes what the string holds.
    /// </summary>
    public delegate string delegateProdutosTicket();
}
