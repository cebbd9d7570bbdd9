namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposMotivoRecalculoEstoqueTanque
    {
        NaoDefinido = 0,
        AberturaDeCaixa = 1,
        AbrirTurno = 2,
        AdicionarExcluirCompra = 3,
        CompraCombustivel = 4,
        LeituraEletronica = 5,
        ManutencaoEstoqueDataRetroativa = 6,
        MedicaoFisica = 7,
        ReceberCombustivel = 8
    }
}
