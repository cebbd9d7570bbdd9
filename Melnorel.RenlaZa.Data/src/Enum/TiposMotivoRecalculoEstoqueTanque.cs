/*
 * Reasons for recalculating tank stock. AbrirTurno equals AberturaDeCaixa (1),
 * AdicionarExcluirCompra and ReceberCombustivel equal CompraCombustivel (4), and LeituraEletronica
 * and ManutencaoEstoqueDataRetroativa equal MedicaoFisica (7).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposMotivoRecalculoEstoqueTanque
    {
        NaoDefinido = 0,
        AberturaDeCaixa = 1,
        AbrirTurno = AberturaDeCaixa,
        AdicionarExcluirCompra = CompraCombustivel,
        CompraCombustivel = 4,
        LeituraEletronica = MedicaoFisica,
        ManutencaoEstoqueDataRetroativa = MedicaoFisica,
        MedicaoFisica = 7,
        ReceberCombustivel = CompraCombustivel
    }
}
