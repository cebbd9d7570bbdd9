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
        Aberta = Ativo,
        Aceito = Ativo,
        Aprovado = Ativo,
        Ativado = Ativo,
        Ativo = 1,
        Cancelado = 5,
        COMPLETO = Ativo,
        Concluido = Ativo,
        Concretizado = Ativo,
        Confirmado = Ativo,
        Efetivado = Ativo,
        Efetuado = Ativo,
        EmAberto = Ativo,
        Excluido = Cancelado,
        Finalizado = Ativo,
        Fiscal = Ativo,
        Invalido = Cancelado,
        Lancado = Ativo,
        Liberado = Ativo,
        Normal = Ativo,
        Ok = Ativo,
        PreConta = 21,
        Registrado = Ativo,
        siiAberta = Ativo,
        Valido = Ativo,
        Vendido = Ativo
    }
}
