namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Níveis de acesso do usuário a um recurso do sistema.
    /// </summary>
    public enum NiveisAcesso
    {
        /// <summary>
        /// Zero is the default, so an unset access level blocks the resource.
        /// </summary>
        Bloquear = 0,
        Liberar = 1,
        SolicitarSenha = 2
    }
}
