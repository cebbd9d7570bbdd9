namespace Melnorel.RenlaZa.Data.Enum
{
    // PDV.ValidarPrecoUnitarioItemVenda answers Critica (blocks) or Aviso (asks to go on); the
    // screens test those two under other names. The rest are only initial values of the out argument.
    public enum TipoInconsistencia
    {
        Alerta = Aviso,
        AskForUser = Aviso,
        Aviso = 2,
        Bloqueadora = Critica,
        ConsistenciaPrecoProdutoAVendaMenorQueCustoReposicao = 4,
        Critica = 5,
        Erro = Critica,
        Error = Critica,
        NaoHaPrecoCusto = 8,
        TodasAsVerificacoes = 9
    }
}
