/*
 * Phone kinds as stored in TELEFONE.TIPO_TELEFONE, which the client screen reads as 1-based
 * (1 residential, 2 commercial, 3 mobile).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoTelefoneFone
    {
        Fixo = 1,
        Comercial = 2,
        Celular = 3
    }
}
