namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Como o sistema chega ao banco do PostoFácil: direto ao servidor Firebird ou pelo serviço na URL
    /// configurada. Gravado como número em cfwin.ini ([POSTOFACIL] ModoComunicacao, 0 quando ausente).
    /// </summary>
    public enum ModoComunicacaoPostoFacil
    {
        ConexaoDireta = 0,
        URL = 1
    }
}
