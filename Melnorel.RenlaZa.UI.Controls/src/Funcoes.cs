/*
 * Starts a remote access session after asking the user for a numeric PIN. A PIN that converts to 0
 * shows a warning and asks again. Otherwise the PIN goes to Util.IniciarAcessoRemotoLogMeIn while
 * a status is shown, and the returned message is logged and shown only when requested. That call's
 * out flag can repeat the prompt. Any exception is logged and reported as an error message.
 */
using System;
using Melnorel.RenlaZa.Data;
using System.Linq.Expressions;
using Melnorel.RenlaZa.Data.Interfaces;
using System.Windows;
using Microsoft.Win32;
using IoPath = System.IO.Path;
using Diag = System.Diagnostics;
using Melnorel.RenlaZa.Data.Enum;
using DevExpress.Xpf.Grid;

namespace Melnorel.RenlaZa.UI
{
    public static class Funcoes
    {
        /// <summary>
        /// Inicia o processo que requisita permissão ao usuário para iniciar o acesso remoto
        /// </summary>        
        public static void AcionarOpcaoAcessoRemotoLogMeIn()
        {
            try
            {
                bool tentarNovamente = false;
                // Loops until the user cancels, or until an attempt finishes without asking for a
                // retry.
                do
                {
                    // Reset on every pass, so only the zero-PIN branch or the out argument can
                    // request another prompt.
                    tentarNovamente = false;
                    RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Visita Virtual", "Digite o código (PIN) fornecido pelo técnico.", false, 0, null, null, 1, 6, true, false, null, true);
                    if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Sim)
                    {
                        // Valida o número PIN
                        if (Util.ToInt32(retorno.Conteudo as string) == 0)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O código PIN não foi informado.", TiposMensagem.Atencao);
                            tentarNovamente = true;
                        }
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Validando o código PIN");
                            bool exibirResultado;
                            // The out argument tentarNovamente decides whether the do-while
                            // prompts again.
                            string mensagem = Util.IniciarAcessoRemotoLogMeIn(Util.ToInt32(retorno.Conteudo.ToString()), null, out exibirResultado, out tentarNovamente);
                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                            Util.GerarLog(TiposLog.Informacao, mensagem);

                            if (exibirResultado)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem);
                        }
                    }
                }
                while (tentarNovamente);
            }
            catch (Exception ex)
            {
                // Catching here ends the loop, so a failed attempt is never retried automatically.
                Util.GerarLog(TiposLog.Informacao, "ERRO ao tentar acesso remoto pelo LogMeIn: " + Util.GetExceptionDetails(ex));
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível iniciar o acesso remoto.", TiposMensagem.Erro);
            }
        }
    }
}
