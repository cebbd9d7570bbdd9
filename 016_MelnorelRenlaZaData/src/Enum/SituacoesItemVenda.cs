/*
 * Item states. PreConta.cs filters ITEM_PRE_CONTA with SITUACAO = 1 where its twin PreConta.2.cs passes
 * (short)Ativo, so Ativo is 1. An item is either active or cancelled (PreConta.cs imports 'c' as Cancelado,
 * anything else as Ativo): the SmartPOS pre-account items written Normal are counted as Concretizado and sold
 * as Efetivado, so these name the active state too.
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
        Concretizado = Ativo,
        Confirmado = 9,
        Efetivado = Ativo,
        Efetuado = 11,
        EmAberto = 12,
        Excluido = 13,
        Finalizado = 14,
        Fiscal = 15,
        Invalido = 16,
        Lancado = 17,
        Liberado = 18,
        Normal = Ativo,
        Ok = 20,
        PreConta = 21,
        Registrado = 22,
        siiAberta = 23,
        Valido = 24,
        Vendido = 25
    }
}
