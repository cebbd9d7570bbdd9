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
    }
}
