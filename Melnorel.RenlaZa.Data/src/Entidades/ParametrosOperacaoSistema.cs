/*
 * Company-profile (PERFIL_EMPRESA) ids of the operation parameters: the current accounts that
 * receive change for withdrawals and top-ups (ContaCorrente.2.cs reads them as 138 and 139).
 */
namespace Melnorel.RenlaZa.Entidades
{
    public enum ParametrosOperacaoSistema
    {
        ContaTipoTrocoSangria = 138,
        ContaTipoTrocoSuprimento = 139
    }
}
