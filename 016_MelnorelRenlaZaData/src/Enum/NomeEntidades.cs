namespace Melnorel.RenlaZa.Data.Enum
{
    public enum NomeEntidades
    {
        AbastecimentoAutomacao = 1,
        AbastecimentoPendente = 2,
        Despesa = 3,
        DocumentoECF = 4,
        ItemPreConta = 5,
        ItemVenda = 6,
        ItemVendaLancamentoManual = 7,
        ManutencaoBico = 8,
        Pagamento = 9,
        PreConta = 10,
        Quitacao = 11,
        Receita = 12,
        ReducaoZ = 13,
        Sangria = 14,
        Suprimento = 15,
        TotalizadorParcialReducaoZ = 16,
        Venda = 17,
        VendaLancamentoManual = 18
    }
}
