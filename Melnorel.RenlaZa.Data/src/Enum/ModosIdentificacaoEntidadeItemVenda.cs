/*
 * Numbers the ways a sale item's product or fuel entry was identified; several later members are
 * aliases of earlier ones and share their value.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Zero is the default of an unset field and marks an unknown identification mode.
    /// </summary>
    public enum ModosIdentificacaoEntidadeItemVenda
    {
        Desconhecido = 0,
        CodigoBarras = 1,
        EtiquetaBalanca = 2,
        Codigo = 3,
        Descricao = 4,        
        PesquisaGeral = 5,
        SelecaoBicoCombustivel = 6,
        InclusaoAbastecimentoManual = 7,        
        SelecaoAbastecimentoAutomacao = 8,
        BaixaAutomaticaAbastecimentoPendente = 9,
        AbastecimentoAutomacao = 10,
        Automatica = 11,
        CodigoBalanca = 12,
        CodigoInterno = Codigo,
        /// <summary>
        /// Values 13, 15, 18, 29 and 32 belong to no member, so Enum.IsDefined returns false for
        /// them.
        /// </summary>
        CodigoOuBarras = 14,
        DescricaoParcial = Descricao,
        ID = 16,
        INFORMACAO_MANUAL_DADOS = 17,
        /// <summary>
        /// This is a third name for 1, along with CodigoBarras and CodigoBarra below. They are one
        /// constant, so a switch can list only one of them.
        /// </summary>
        LEITURA_CODIGO_BARRAS = CodigoBarras,
        Manual = 19,
        NumeroBico = 20,
        PrecoUnitarioTecladoInformado = 21,
        SemDado = Desconhecido,
        CodigoBarra = CodigoBarras,
        Tag = 22,
        Servico = 23,
        GTINEAN8 = 24,
        GTINEAN13 = 25,
        Abastecimento = 26,
        CodigoCEmissaoSelecao = 27,
        CodigoEtiqueta2 = 28,
        DescricaoProduto = Descricao,
        IdentificadorCombo = 30,
        ProdutoCombustivelServico = 31,
        TelaPesquisaGenerica = PesquisaGeral,
        ValorConfirmado = 33
    }
}
