/*
 * Writes audit trail rows that record who did an operation, who authorized it and which records it
 * touched. Every overload ends in the last Registrar. Login and role come from
 * Sistema.UsuarioAtual, or are empty when no user is logged in, and Sistema.Sessao is used unless
 * a session is passed. That method stamps time, business date, shift, disk serial and terminal,
 * turns the operation into a one-letter code and saves through DAO.Salvar. Errors are logged and
 * swallowed, so a failed audit write never interrupts the operation being audited.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.Business
{
    public static class Auditoria
    {
        /// <summary>
        /// Records only the history and operation, with no authorizer, permission or record keys.
        /// </summary>
        public static void Registrar(string historico, OperacoesTrilhaAuditoria operacao)
        {
            Registrar(historico, null, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Login : string.Empty, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Papel : string.Empty, operacao, null, null, null, null, null); //EM 19/06/2020 - INUTIL PASSAR $login e $papel se eles eram obtidos da variavel Sistema.UsuarioAtual!
        }

        /// <summary>
        /// A plain int argument matches this overload exactly, so it is stored as the authorizer.
        /// To reach the pk1 overload instead, the argument must be an int? or be cast to one.
        /// </summary>
        public static void Registrar(string historico, OperacoesTrilhaAuditoria operacao, int IdUsuarioAutorizador)
        {
            Auditoria.Registrar(historico, operacao, IdUsuarioAutorizador, Sistema.Sessao);
        }

        /// <summary>
        /// Realiza a gravação na trilha de auditoria indicando os usuários que realizaram as operações do sistema
        /// </summary>
        /// <param name="historico"></param>
        /// <param name="operacao">Identifica a operação realizada</param>
        /// <param name="IdUsuarioAutorizador">Código (Id) do funcionário que autorizou realizar a operação</param>
        public static void Registrar(string historico, OperacoesTrilhaAuditoria operacao, int IdUsuarioAutorizador, NHibernate.ISession sessao)
        {
            // A passed session lets the row be saved in the caller's own session rather than in
            // Sistema.Sessao.
            Registrar(historico, IdUsuarioAutorizador, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Login : string.Empty, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Papel : string.Empty, operacao, null, null, null, null, null, sessao); //EM 19/06/2020 - INUTIL PASSAR $login e $papel se eles eram obtidos da variavel Sistema.UsuarioAtual!
        }

        /// <summary>
        /// These rows keep the fixed login and role whatever user is logged in, and carry no record
        /// keys.
        /// </summary>
        public static void RegistrarTrilhaAuditoriaITCFWin(string historico, OperacoesTrilhaAuditoria operacao, int IdUsuarioAutorizador)
        {
            //Valores fixos para os campos 'Login' e 'Papel' por causa do cliente de Goiás de ter duas camadas @papel e @login. Onde a camada @papel guarda o @login.
            Auditoria.Registrar(historico, IdUsuarioAutorizador, "ITCFWin", "X", operacao, null, null, null, null, null);
        }

        /// <summary>
        /// Grava os dados na trilha de auditoria com apenas um parâmetro primary key
        /// </summary>
        /// <param name="historico">Campo obrigatório</param>
        /// <param name="operacao">Campo obrigatório</param>
        /// <param name="pk1">PK para rastreamento </param>
        public static void Registrar(string historico, OperacoesTrilhaAuditoria operacao, int? pk1)
        {
            //Se os valores do login e papel forem obtidos da variavel Sistema.UsuarioAtual, então INUTIL passar $login e $papel!
            Registrar(historico, null, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Login : string.Empty, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Papel : string.Empty, operacao, null, pk1, null, null, null); 
        }

        /// <summary>
        /// Grava os dados na trilha de auditoria com 4 parâmetros primarys keys
        /// </summary>
        /// <param name="historico">Campo obrigatório</param>
        /// <param name="operacao">Campo obrigatório</param>
        public static void Registrar(string historico, int? idFuncionario, OperacoesTrilhaAuditoria operacao, int? pk1, int? pk2 = null, int? pk3 = null, int? pk4 = null)
        {
            //Se os valores do login e papel forem obtidos da variavel Sistema.UsuarioAtual, então INUTIL passar $login e $papel!
            Auditoria.Registrar(historico, idFuncionario, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Login : string.Empty, Sistema.UsuarioAtual != null ? Sistema.UsuarioAtual.Papel : string.Empty, operacao, null, pk1, pk2, pk3, pk4);
        }

        public static void Registrar(string historico, int? idFuncionario, string login, string papel, OperacoesTrilhaAuditoria operacao, PermissaoAcesso permissaoAcesso, int? pk1, int? pk2, int? pk3, int? pk4)
        {
            // Same as the next overload, with Sistema.Sessao as the session.
            Auditoria.Registrar(historico, idFuncionario, login, papel, operacao, permissaoAcesso, pk1, pk2, pk3, pk4, Sistema.Sessao);
        }

        public static void Registrar(string historico, int? idFuncionario, string login, string papel, OperacoesTrilhaAuditoria operacao, PermissaoAcesso permissaoAcesso, int? pk1, int? pk2, int? pk3, int? pk4, NHibernate.ISession sessao)
        {
            try
            {
                // DataMovimento and Turno come from the last cash register when there is one;
                // otherwise today's date and shift 0 are stored. PDV is set only for a positive
                // terminal number, as an object with just that Id, and is left null otherwise.
                TrilhaAuditoria trilha = new TrilhaAuditoria
                {
                    DataHora = DateTime.Now,
                    DataMovimento = Sistema.UltimoCaixa != null ? Sistema.UltimoCaixa.DataMovimento : DateTime.Today,
                    SerialHD = Sistema.NumeroSerieHD,
                    FuncionarioAutorizador = idFuncionario,
                    Login = login,
                    Papel = papel,
                    Operacao = obterLetraOperacao(operacao),
                    PDV = (Sistema.NumeroTerminal > 0) ? new Data.PDV { Id = (int)Sistema.NumeroTerminal } : null,
                    PermissaoAcesso = permissaoAcesso,
                    PK1 = pk1,
                    PK2 = pk2,
                    PK3 = pk3,
                    PK4 = pk4,
                    Turno = Sistema.UltimoCaixa != null ? Sistema.UltimoCaixa.Turno : 0,
                    Historico = historico
                };
                
                // Any exception from building or saving the row lands in the catch below.
                DAO.Salvar(sessao, trilha);

            }
            catch (Exception ex)
            {
                // The error is only logged and not rethrown, so the caller cannot tell that the
                // row was not written.
                Util.GerarLog(TiposLog.Erro, "ERRO gravando trilha de auditoria: " + Util.GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Maps each operation to the letter stored in Operacao. The letters do not always match
        /// the names: Alteracao is U, Exclusao D, Estorno X, Troco O and Inutilizacao T. An
        /// operation with no case yields an empty string.
        /// </summary>
        private static string obterLetraOperacao(OperacoesTrilhaAuditoria operacao)
        {
            switch (operacao)
            {
                case OperacoesTrilhaAuditoria.Inclusao: return "I";
                case OperacoesTrilhaAuditoria.Alteracao: return "U";
                case OperacoesTrilhaAuditoria.Exclusao: return "D";
                case OperacoesTrilhaAuditoria.Visita: return "V";
                case OperacoesTrilhaAuditoria.Relatorios: return "R";
                case OperacoesTrilhaAuditoria.Liberacao: return "L";
                case OperacoesTrilhaAuditoria.Abertura: return "A";
                case OperacoesTrilhaAuditoria.Conclusao: return "C";
                case OperacoesTrilhaAuditoria.Estorno: return "X";
                case OperacoesTrilhaAuditoria.Troco: return "O";
                case OperacoesTrilhaAuditoria.Desembolso: return "B";
                case OperacoesTrilhaAuditoria.Inutilizacao: return "T";
                default: return "";
            }
        }
    }
}
