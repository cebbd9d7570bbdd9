/*
 * The operation of a replication task. The queues hold "I", "U" and "D" (CaixaRetaguarda and
 * RetaguardaCaixa turn them into Insert/Update/Delete and Inclusao/Alteracao/Exclusao) and the
 * handlers of both directions test other spellings, so the spellings of one operation share its value:
 * inclusion (Inclusao), alteration (Alteracao; Replicacao and Alterado are the whole barcode-set
 * rewrite that processarCodigoBarraProduto does for an update) and exclusion (Exclusao; the older
 * handlers delete on Cancelar).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposOperacaoReplicacao
    {
        Alteracao = 0,
        Alterado = Alteracao,
        Alterar = Alteracao,
        Apagar = Exclusao,
        Atualizacao = Alteracao,
        Atualizar = Alteracao,
        Cancelamento = Exclusao,
        Cancelar = Exclusao,
        DEL = Exclusao,
        Deletar = Exclusao,
        Delete = Exclusao,
        Deleted = Exclusao,
        Excluido = Exclusao,
        Excluir = Exclusao,
        ExcluirEntidade = Exclusao,
        ExcluirTudo = Exclusao,
        Exclusao = 16,
        ExclusaoRegistro = Exclusao,
        Inc = Inclusao,
        Incluir = Inclusao,
        Inclusao = 20,
        INS = Inclusao,
        Insercao = Inclusao,
        Inserir = Inclusao,
        Insert = Inclusao,
        Inserted = Inclusao,
        ManutencaoRegistro = Alteracao,
        REMOVE = Exclusao,
        Replicacao = Alteracao,
        UPD = Alteracao,
        Update = Alteracao
    }
}
