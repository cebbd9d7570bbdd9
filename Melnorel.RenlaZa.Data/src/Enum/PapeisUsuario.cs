/*
 * Only three distinct values exist: Operador 0, Supervisor 1 and Administrador 2. Every other
 * member is an alias of one of them, so Gerente and Dono both compare equal to Administrador. A
 * switch can list only one name per value. ToString on a value with several names may return any
 * one of them.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Enumeração que representa os Papeis de Usuário do sistema.
    /// </summary>
    public enum PapeisUsuario
    { 
        Operador = 0,
        Supervisor = 1,
        Administrador = 2,
        ATENDENTE = Operador,
        Contador = Supervisor,
        DESCONTINUIDADE_DO_ENCERRANTE = Supervisor,
        Encarregado = Operador,
        Gerencial = Supervisor,
        Gerente = Administrador,
        PapelAdministrador = Administrador,
        PapelAtendente = Operador,
        PapelSupervisor = Supervisor,
        SUPERVISOR_OU_GERENTE = Supervisor,
        atendenteAutorizador = Operador,
        caixa = Operador,
        gerenteDePDV = Supervisor,
        Caixa = Operador,
        Financeiro = Administrador,
        LiberarConsultaCheque = Operador,
        Comum = Operador,
        Vendedor = Operador,
        Supervisao = Supervisor,
        OperadorLaje = Operador,
        NaoDefinido = Operador,
        Gerencia = Administrador,
        Dono = Administrador
    }
    
}
