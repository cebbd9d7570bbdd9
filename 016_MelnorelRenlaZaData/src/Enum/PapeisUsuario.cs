namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Enumeração que representa os Papeis de Usuário do sistema.
    /// </summary>
    public enum PapeisUsuario
    { 
        /// <summary>
        /// Zero is the default, so an unset role is the lowest one, Operador.
        /// </summary>
        Operador = 0,
        Supervisor = 1,
        Administrador = 2,
        ATENDENTE,
        Contador,
        DESCONTINUIDADE_DO_ENCERRANTE,
        Encarregado,
        Gerencial,
        Gerente,
        PapelAdministrador,
        PapelAtendente,
        PapelSupervisor,
        SUPERVISOR_OU_GERENTE,
        atendenteAutorizador,
        caixa,
        gerenteDePDV,
        Caixa = 16,
        Financeiro = 17,
        LiberarConsultaCheque = 18,
        Comum = Operador,
        Vendedor = 19,
        Supervisao = 20,
        OperadorLaje = 21,
        NaoDefinido = 22,
        Gerencia = 23,
        Dono = 24
    }
    
}
