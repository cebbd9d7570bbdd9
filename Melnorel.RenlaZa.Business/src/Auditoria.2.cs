/*
 * Writes user operations to the audit trail. Every public overload passes its arguments to the
 * eleven-parameter Registrar. Those overloads fill the login and role from the current user, or
 * with empty strings when nobody is logged in. They use Sistema.Sessao when no session is given
 * and leave unused keys and the permission null. The final overload builds one TrilhaAuditoria
 * from the arguments plus the clock, the disk serial, the last cash register and the terminal
 * number, then saves it. Any failure there is logged and not rethrown, so callers never see an
 * exception from auditing.
 */
using System;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Rotinas de registro de operações de usuários na trilha de auditoria
    /// </summary>
    public static class Auditoria
    {
        /// <summary>
        /// Registra uma operação sendo executada
        /// </summary>
        public static void Registrar(string historico, OperacoesTrilhaAuditoria operacao)
        {
            // With no logged-in user the login and role are recorded as empty strings, not null;
            // no authorizer, permission or key values are stored.
            Registrar(historico, null, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Login : string.Empty, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Papel : string.Empty, operacao, null, null, null, null, null);
        }

        /// <summary>
        /// Registra uma operação que requeira autorização
        /// </summary>
        public static void Registrar(string historico, OperacoesTrilhaAuditoria operacao, int IdUsuarioAutorizador)
        {
            // Forwards to the session overload with the global Sistema.Sessao, so the entry goes
            // through the application's shared session.
            Registrar(historico, operacao, IdUsuarioAutorizador, Sistema.Sessao);
        }

        /// <summary>
        /// Registra uma operação que requeira autorização, passando a sessão através da DAO
        /// </summary>
        public static void Registrar(string historico, OperacoesTrilhaAuditoria operacao, int IdUsuarioAutorizador, NHibernate.ISession sessao)
        {
            // The authorizer id is passed in the idFuncionario position, so it ends up in
            // FuncionarioAutorizador of the saved record.
            Registrar(historico, IdUsuarioAutorizador, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Login : string.Empty, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Papel : string.Empty, operacao, null, null, null, null, null, sessao);
        }

        /// <summary>
        /// Registra na trilha de auditoria do sistema uma operação efetuada pelo ITCFWin.
        /// </summary>
        public static void RegistrarTrilhaAuditoriaITCFWin(string historico, OperacoesTrilhaAuditoria operacao, int IdUsuarioAutorizador)
        {
            // Login and role are fixed to "ITCFWin" and "X" whatever user is currently logged in,
            // and the global session is used through the ten-parameter overload.
            Registrar(historico, IdUsuarioAutorizador, "ITCFWin", "X", operacao, null, null, null, null, null);
        }

        /// <summary>
        /// Registra uma operação com apenas um valor associado
        /// </summary>
        public static void Registrar(string historico, OperacoesTrilhaAuditoria operacao, int? pk1)
        {
            // Only PK1 is filled; a null pk1 is stored as null like the other keys.
            Registrar(historico, null, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Login : string.Empty, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Papel : string.Empty, operacao, null, pk1, null, null, null);
        }

        /// <summary>
        /// Registra uma operação com todas as informações disponíveis
        /// </summary>
        public static void Registrar(string historico, int? idFuncionario, OperacoesTrilhaAuditoria operacao, int? pk1, int? pk2, int? pk3, int? pk4)
        {
            // Permission is always null here; use the overload that takes PermissaoAcesso when it
            // must be recorded.
            Registrar(historico, idFuncionario, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Login : string.Empty, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Papel : string.Empty, operacao, null, pk1, pk2, pk3, pk4);
        }

        /// <summary>
        /// Registra uma operação com todas as informações disponíveis, embora obtendo o login/papel de outra forma
        /// </summary>
        public static void Registrar(string historico, int? idFuncionario, string login, string papel, OperacoesTrilhaAuditoria operacao, PermissaoAcesso permissaoAcesso, int? pk1, int? pk2, int? pk3, int? pk4)
        {
            // Adds only the global session; all other values go through unchanged.
            Registrar(historico, idFuncionario, login, papel, operacao, permissaoAcesso, pk1, pk2, pk3, pk4, Sistema.Sessao);
        }

        /// <summary>
        /// Registra uma operação com todas as informações disponíveis, embora obtendo o login/papel de outra forma
        /// </summary>
        public static void Registrar(string historico, int? idFuncionario, string login, string papel, OperacoesTrilhaAuditoria operacao, PermissaoAcesso permissaoAcesso, int? pk1, int? pk2, int? pk3, int? pk4, NHibernate.ISession sessao)
        {
            // Everything from building the record to saving it is inside this try, so a null
            // session or a save error is caught below.
            try
            {
                // Without a last cash register the movement date falls back to today and the shift
                // to 0. PDV is left null when the terminal number is 0 or less; otherwise a new
                // PDV with only its Id set is attached.
                var AgoraSalvar = new TrilhaAuditoria
                                      {
                                          DataHora = DateTime.Now,
                                          SerialHD = Sistema.NumeroSerieHD,
                                          Historico = historico,
                                          DataMovimento = Sistema.UltimoCaixa != null ? Sistema.UltimoCaixa.DataMovimento : DateTime.Today,
                                          FuncionarioAutorizador = idFuncionario,
                                          Login = login,
                                          Papel = papel,
                                          Operacao = obterLetraOperacao(operacao),
                                          PDV = Sistema.NumeroTerminal > 0 ? new PDV { Id = (int)Sistema.NumeroTerminal } : null,
                                          PermissaoAcesso = permissaoAcesso,
                                          PK1 = pk1,
                                          PK2 = pk2,
                                          PK3 = pk3,
                                          PK4 = pk4,
                                          Turno = Sistema.UltimoCaixa != null ? Sistema.UltimoCaixa.Turno : 0
                                      };

                // The record is saved in the session the caller supplied, which may differ from
                // Sistema.Sessao when the caller passed its own.
                DAO.Salvar(sessao, AgoraSalvar);
            }
            catch (Exception ex)
            {
                // The error is only logged, so a lost audit entry leaves no trace except in the
                // log.
                Util.GerarLog(TiposLog.Erro, "ERRO gravando trilha de auditoria: " + Util.GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Retorna a letra associada ao tipo de operação
        /// </summary>
        private static string obterLetraOperacao(OperacoesTrilhaAuditoria operacao)
        {
            // Maps each operation to the one-letter code stored in Operacao; for example Edicao
            // becomes "U" and Exclusao "D".
            switch (operacao)
            {
                case OperacoesTrilhaAuditoria.Inclusao:
                    return "I";
                case OperacoesTrilhaAuditoria.Edicao:
                    return "U";
                case OperacoesTrilhaAuditoria.Exclusao:
                    return "D";
                case OperacoesTrilhaAuditoria.OperacaoCaixa:
                    return "V";
                case OperacoesTrilhaAuditoria.ReabrirCaixa:
                    return "R";
                case OperacoesTrilhaAuditoria.LogarPapel:
                    return "L";
                case OperacoesTrilhaAuditoria.AutorizacaoApesarBloqueio:
                    return "A";
                case OperacoesTrilhaAuditoria.ConsultarBackupGerarHash:
                    return "C";
                case OperacoesTrilhaAuditoria.ExportarRetaguardaDeslocada:
                    return "X";
                case OperacoesTrilhaAuditoria.EditarOrcamentoCancelado:
                    return "O";
                case OperacoesTrilhaAuditoria.FiscalizacaoBackup:
                    return "B";
                case OperacoesTrilhaAuditoria.GerarCrtlESectbportugal:
                    return "T";
                // Any operation not listed above is stored with an empty code rather than raising
                // an error.
                default:
                    return "";
            }
        }
    }
}
