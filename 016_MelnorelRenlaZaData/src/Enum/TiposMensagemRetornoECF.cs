namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposMensagemRetornoECF
    {
        Nenhuma = 0,
        Advertencia = 1,
        Alerta = 2,
        Aviso = 3,
        Erro = 4,
        ErroFatal = 5,
        ERRO_OPERADOR = 6,
        Info = 7,
        Informacao = 8,
        SemErro = 9,
        Sucesso = 10
    }
}
