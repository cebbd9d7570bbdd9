/*
 * Item states. PreConta.cs filters ITEM_PRE_CONTA with SITUACAO = 1 where its twin PreConta.2.cs passes
 * (short)Ativo, so Ativo is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesItemVenda
    {
        Aberta = 0,
        Aceito = 4,
        Aprovado = 2,
        Ativado = 3,
        Ativo = 1,
        Cancelado = 5,
        COMPLETO = 6,
        Concluido = 7,
        Concretizado = 8,
        Confirmado = 9,
        Efetivado = 10,
        Efetuado = 11,
        EmAberto = 12,
        Excluido = 13,
        Finalizado = 14,
        Fiscal = 15,
        Invalido = 16,
        Lancado = 17,
        Liberado = 18,
        Normal = 19,
        Ok = 20,
        PreConta = 21,
        Registrado = 22,
        siiAberta = 23,
        Valido = 24,
        Vendido = 25
    }
}
