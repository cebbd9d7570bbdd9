namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoInconsistencia
    {
        Alerta = 0,
        AskForUser = 1,
        Aviso = 2,
        Bloqueadora = 3,
        ConsistenciaPrecoProdutoAVendaMenorQueCustoReposicao = 4,
        Critica = 5,
        Erro = 6,
        Error = 7,
        NaoHaPrecoCusto = 8,
        TodasAsVerificacoes = 9
    }
}
