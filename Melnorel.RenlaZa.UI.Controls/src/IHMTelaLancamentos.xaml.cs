/*
 * Declares the screen's working modes with explicit values 0 to 3, so their numbers stay fixed if
 * members are reordered.
 */
#nullable enable
using System.Windows;
using static Melnorel.RenlaZa.Data.CacheDados;

namespace Melnorel.RenlaZa.UI
{
    public enum ModosFuncionamentoTelaLancamentos
    {
        UltimosLancamentosTurno = 0,
        HistoricoVendas = 1,
        ConsultaFichasPreContasAbertas = 2,
        GerenciamentoDocumentosFiscaisEmSituacaoAlerta = 3
    }
}
