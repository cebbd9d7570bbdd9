namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposOperacaoReplicacao
    {
        Alteracao = 0,
        Alterado = 1,
        Alterar = 2,
        Apagar = 3,
        Atualizacao = 4,
        Atualizar = 5,
        Cancelamento = 6,
        Cancelar = 7,
        DEL = 8,
        Deletar = 9,
        Delete = 10,
        Deleted = 11,
        Excluido = 12,
        Excluir = 13,
        ExcluirEntidade = 14,
        ExcluirTudo = 15,
        Exclusao = 16,
        ExclusaoRegistro = 17,
        Inc = 18,
        Incluir = 19,
        Inclusao = 20,
        INS = 21,
        Insercao = 22,
        Inserir = 23,
        Insert = 24,
        Inserted = 25,
        ManutencaoRegistro = 26,
        REMOVE = 27,
        Replicacao = 28,
        UPD = 29,
        Update = 30
    }
}
