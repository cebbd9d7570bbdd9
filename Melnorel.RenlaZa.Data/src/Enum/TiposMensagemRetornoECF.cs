/*
 * ECF return message kinds. Advertencia and Alerta equal Aviso (3), and Info, SemErro and Sucesso
 * equal Informacao (8).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposMensagemRetornoECF
    {
        Nenhuma = 0,
        Advertencia = Aviso,
        Alerta = Aviso,
        Aviso = 3,
        Erro = 4,
        ErroFatal = 5,
        ERRO_OPERADOR = 6,
        Info = Informacao,
        Informacao = 8,
        SemErro = Informacao,
        Sucesso = Informacao
    }
}
