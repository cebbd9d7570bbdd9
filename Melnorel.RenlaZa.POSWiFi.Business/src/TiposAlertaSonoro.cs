/*
 * Sound alert kinds where Sucesso, Alerta and Erro are 0 to 2 but Nenhum is 9.
 */
namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public enum TiposAlertaSonoro
    {
        Sucesso,
        Alerta,
        Erro,
        Nenhum = 9,
    }
}
