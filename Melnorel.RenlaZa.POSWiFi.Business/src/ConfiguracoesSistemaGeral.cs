/*
 * Fixed ids of system-wide rows the POS services read (ControladorPOSDTEF loads the DTEF TEF
 * manager by this id). The code gives no number; the one chosen is in the README.
 */
namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public enum ConfiguracoesSistemaGeral
    {
        GerenciadorTEF_DTEF = 6
    }
}
