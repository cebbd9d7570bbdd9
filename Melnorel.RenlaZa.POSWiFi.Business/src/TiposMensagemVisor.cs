/*
 * Display message wait modes, valued 0 to 2 in declaration order.
 */
namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public enum TiposMensagemVisor
    {
        NaoAguardar,
        AguardarTempoVisualizacao,
        AguardarPressionamentoTecla
    }
}
