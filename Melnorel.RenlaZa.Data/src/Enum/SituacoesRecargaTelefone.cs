/*
 * States of a phone top-up. A query filters SITUACAO = 3 for AguardandoDesfazimento, so that member
 * is 3.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesRecargaTelefone
    {
        Solicitada = 0,
        Autorizada = 1,
        Confirmada = 2,
        AguardandoDesfazimento = 3,
        Cancelada = 4
    }
}
