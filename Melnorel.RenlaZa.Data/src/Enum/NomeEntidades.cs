namespace Melnorel.RenlaZa.Data.Enum
{
    // Values are the table ids (IdTabela) that Fiscal registers through
    // InfoControleAlteracaoDadosTabela.TipoPrincipalDadosRelacionados; AbastecimentoPendente is
    // registered by none of them.
    public enum NomeEntidades
    {
        AbastecimentoAutomacao = 23,
        AbastecimentoPendente = 33,
        Despesa = 26,
        DocumentoECF = 16,
        ItemPreConta = 31,
        ItemVenda = 7,
        ItemVendaLancamentoManual = 15,
        ManutencaoBico = 29,
        Pagamento = 17,
        PreConta = 30,
        Quitacao = 22,
        Receita = 21,
        ReducaoZ = 12,
        Sangria = 24,
        Suprimento = 25,
        TotalizadorParcialReducaoZ = 13,
        Venda = 6,
        VendaLancamentoManual = 14
    }
}
