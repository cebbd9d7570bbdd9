namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Stored in the audit trail as numbers, so existing values must never change; new operations
    /// continue from 12.
    /// </summary>
    public enum OperacoesTrilhaAuditoria
    {
        Inclusao = 0,
        Alteracao   = 1,
        Exclusao    = 2,
        VisualizacaoRelatorio = 3,
        ImpressaoRelatorio    = 4,
        Login                 = 5,
        Acesso                = 6,
        AnaliseCredito        = 7,
        Replicacao            = 8,
        Logout                = 9,
        Backup                = 10,
        Restore               = 11,
        ACAO_USUARIO = 12,
        Abertura = 13,
        AutorizacaoBox = 14,
        CaixaAbrirGaveta = 15,
        Conclusao = 16,
        Desembolso = 17,
        ErroSistema = 18,
        Estorno = 19,
        Inutilizacao = 20,
        LIBERACAO_FUNCIONALIDADE = 21,
        Liberacao = 22,
        LiberacaoDevolucaoTrocoAcimaLimite = 23,
        Liberada = 24,
        OUTROS = 25,
        PDV = 26,
        PagamentoTEF = 27,
        ParametrosAlteradosReimpressaoRelatorios = 28,
        PermissaoParaExecutarFuncionalidadeRegulamentada = 29,
        REGISTROTELAS = 30,
        Relatorios = 31,
        SelecaoVeiculoOutroCliente = 32,
        Troco = 33,
        VendaOperacoesComSenha = 34,
        Visita = 35,
        ctaLiberacaoGerenteSupervisor = 36
    }
}
