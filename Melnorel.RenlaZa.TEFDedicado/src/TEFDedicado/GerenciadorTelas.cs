/*
 * Adapts the IGerenciadorTelas callbacks to the user interface in CacheDados.ComunicacaoUsuario.
 * Display methods show text and record it in CacheDados.UltimaMensagemTransacaoTEF. Input methods
 * open a dialog and return -1 unless its result is Confirmar; otherwise they write the value back
 * through a ref parameter and return 0. Most UI calls are wrapped in Util.ResetFloatingPoint
 * calls, and two fields carry state between calls: rcu keeps the latest dialog result and
 * ultimaMsgPrincipalApresentada keeps the last blocking message so SolicitaConfirmacao can repeat
 * it.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System.Media;
using System.Windows.Media;

namespace Melnorel.RenlaZa.TEFDedicado
{
    class GerenciadorTelas : IGerenciadorTelas
    {
        /// <summary>
        /// Holds the result of the most recent dialog; every input method overwrites it, so it only
        /// means something right after the call that set it.
        /// </summary>
        private RetornoComunicacaoUsuario rcu;
        /// <summary>
        /// Set by DisplayTerminal, DisplayErro and MensagemAdicional but not by Mensagem;
        /// SolicitaConfirmacao puts it above its any-key prompt when it is given an empty message.
        /// </summary>
        private string ultimaMsgPrincipalApresentada;
        #region IGerenciadorTelas Members

        public void DisplayTerminal(string sMensagem)
        {
            Util.ResetFloatingPoint();
            CacheDados.ComunicacaoUsuario.ExibirMensagemTela(sMensagem, TiposMensagemTela.EsperarAcao, true);
            CacheDados.UltimaMensagemTransacaoTEF = sMensagem;
            // Remembered so that a later SolicitaConfirmacao with an empty message can show this
            // text above its any-key prompt.
            ultimaMsgPrincipalApresentada = sMensagem;
            Util.ResetFloatingPoint();            
        }

        /// <summary>
        /// Behaves exactly like DisplayTerminal, with the same screen type and the same cached
        /// message.
        /// </summary>
        public void DisplayErro(string sMensagem)
        {
            Util.ResetFloatingPoint();
            CacheDados.ComunicacaoUsuario.ExibirMensagemTela(sMensagem, TiposMensagemTela.EsperarAcao, true);
            CacheDados.UltimaMensagemTransacaoTEF = sMensagem;
            ultimaMsgPrincipalApresentada = sMensagem;
            Util.ResetFloatingPoint();
        }

        public void Mensagem(string sMensagem)
        {
            Util.ResetFloatingPoint();
            // Uses SomenteExibir and leaves ultimaMsgPrincipalApresentada unchanged, so
            // SolicitaConfirmacao does not repeat this text.
            CacheDados.ComunicacaoUsuario.ExibirMensagemTela(sMensagem, TiposMensagemTela.SomenteExibir, true);
            CacheDados.UltimaMensagemTransacaoTEF = sMensagem;
            Util.ResetFloatingPoint();
        }

        public void Beep()
        {
            Util.ResetFloatingPoint();
            SystemSounds.Beep.Play();
            Util.ResetFloatingPoint();
        }

        public int SolicitaConfirmacao(string sMensagem)
        {
            Util.ResetFloatingPoint();

            // An empty or whitespace message turns the yes/no request into an any-key wait that
            // always reports 0. For example, after DisplayTerminal("X") the prompt becomes X, a
            // line break, then the any-key line.
            if (Util.IsNullOrTrimEmpty(sMensagem))
            {
                string _sMensagem = "Pressione qualquer tecla para continuar...";
                if(!Util.IsNullOrTrimEmpty(ultimaMsgPrincipalApresentada))
                {
                    _sMensagem = ultimaMsgPrincipalApresentada + "\r\n" + _sMensagem;
                }
                CacheDados.ComunicacaoUsuario.AguardarQualquerTeclaParaContinuar(_sMensagem);
                return 0;//ok, tudo certo!
            }
            else
            {
                bool bConfirmaFim = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(sMensagem, TiposMensagem.Alerta);
                Util.ResetFloatingPoint();

                // Yes maps to 0 and No to 1, so this method never returns -1.
                return bConfirmaFim ? 0 : 1;
            }
        }

        public int EntraCartao(string sLabel, ref string sNumeroCartao)
        {
            Util.ResetFloatingPoint();
            // By comparison with the argument order in EntraNumero, this asks for a card number
            // with no minimum digit count, at most 19 digits and no pre-filled value.
            this.rcu = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(sLabel, sLabel, false, 0, null, null, null, 19, false, false, null, true);
            Util.ResetFloatingPoint();

            if (this.rcu.Resultado != TiposRetornoComunicacaoUsuario.Confirmar) 
                return -1;

            sNumeroCartao = this.rcu.Conteudo as string;
            
            return 0;//ok, tudo certo!
        }

        public int EntraDataValidade(string sLabel, ref string sDataValidade)
        {
            Util.ResetFloatingPoint();
            // Minimum and maximum digits are both 4, so the validity date must be exactly four
            // digits.
            this.rcu = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(sLabel, sLabel, false, 0, null, null, 4, 4, false, false, null, true);
            Util.ResetFloatingPoint();

            if (this.rcu.Resultado != TiposRetornoComunicacaoUsuario.Confirmar) 
                return -1;

            sDataValidade = this.rcu.Conteudo as string;

            return 0;//ok, tudo certo!
        }

        public int EntraData(string sLabel, ref string sDataValidade)
        {
            Util.ResetFloatingPoint();
            // Accepts 0 to 6 digits; the result is then reshaped into slash-separated pairs.
            this.rcu = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(sLabel, sLabel, false, 0, null, null, 0, 6, false, false, null, true);
            Util.ResetFloatingPoint();

            if (this.rcu.Resultado != TiposRetornoComunicacaoUsuario.Confirmar)
                return -1;

            sDataValidade = this.rcu.Conteudo as string;
            if (Util.IsNullOrTrimEmpty(sDataValidade))
            {
                // Empty input yields the blank mask "  /  /  " instead of an empty string.
                sDataValidade = "  /  /  ";
            }
            else
            {
                // Padding to six characters keeps the three Substring calls in range for short
                // input: "0102" becomes "0102  " and then "01/02/  ", while "010224" becomes
                // "01/02/24".
                sDataValidade = sDataValidade.PadRight(6);
                sDataValidade = sDataValidade.Substring(0, 2) + "/" + sDataValidade.Substring(2, 2) + "/" + sDataValidade.Substring(4, 2);
            }

            return 0;//ok, tudo certo!
        }

        public int EntraCodigoSeguranca(string sLabel, ref string sEntraCodigoSeguranca, int iTamanhoMax)
        {
            Util.ResetFloatingPoint();
            // iTamanhoMax is the maximum digit count; a non-blank incoming code is converted with
            // Util.ToInt32 and offered as the pre-filled value.
            this.rcu = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(sLabel, sLabel, false, 0, null, null, 0, iTamanhoMax, false, false, !Util.IsNullOrTrimEmpty(sEntraCodigoSeguranca) ? Util.ToInt32(sEntraCodigoSeguranca) : (int?)null , true);
            Util.ResetFloatingPoint();

            if (this.rcu.Resultado != TiposRetornoComunicacaoUsuario.Confirmar)
                return -1;

            sEntraCodigoSeguranca = this.rcu.Conteudo as string;

            return 0;//ok, tudo certo!
        }

        public int SelecionaOpcao(string sLabel, string sOpcoes, ref int iOpcaoSelecionada)
        {
            Util.ResetFloatingPoint();

            // An empty option string returns -1 without showing a list.
            if (Util.IsNullOrTrimEmpty(sOpcoes))
                return -1;//dados inválidos

            int iOrdem = 0;
            // Options are separated by '#', and each must split on ',' into exactly two fields.
            // Any other entry is skipped and does not advance the 1-based numbering, so the
            // returned id is the position among accepted entries, not the text of the first field.
            string[] lOpcoes = sOpcoes.Split('#');
            List<ItemListaOpcoes> listaOpcoes = new List<ItemListaOpcoes>();
            foreach (string opcao in lOpcoes)
            {
                string[] campos = opcao.Split(',');
                if (campos.Length == 2)
                {
                    iOrdem++;

                    // The incoming value preselects the entry at the same position.
                    bool bSelecionado = iOpcaoSelecionada == iOrdem;

                    // For example, the field "3-Texto") loses the trailing parenthesis and then
                    // the quotes, giving 3-Texto, and the prefix check below reduces it to Texto.
                    // A two-digit prefix such as 10- is kept, because the second character is not
                    // a dash.
                    string descricao = campos[1].TrimEnd(')').Trim('"');
                    if (descricao.Length > 2 && char.IsNumber(descricao[0]) && descricao[1] == '-')
                        descricao = descricao.Substring(2);//remove prefixo do 0-texto do 1-texto do 2-texto ....

                    listaOpcoes.Add(new ItemListaOpcoes(iOrdem, descricao, bSelecionado));
                }
            }

            this.rcu = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes(sLabel, listaOpcoes, false, false, sLabel);
            Util.ResetFloatingPoint();

            if (this.rcu.Resultado != TiposRetornoComunicacaoUsuario.Confirmar)
                return -1;

            // The returned Id is the 1-based position assigned in the loop above.
            iOpcaoSelecionada = (this.rcu.Conteudo as ItemListaOpcoes).Id;

            return 0;//ok, tudo certo!
        }

        public int EntraValor(string sLabel, ref decimal dValor, decimal dValorMinimo, decimal dValorMaximo)
        {
            Util.ResetFloatingPoint();
            
            // Uses two fixed decimal places with the decimal limits converted to double; the
            // current value is pre-filled only when it is greater than zero.
            this.rcu = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(sLabel, sLabel, true, 2, (double)dValorMinimo, (double)dValorMaximo, null, null, false, false, (dValor > 0) ? (double?)dValor : null, false);
            Util.ResetFloatingPoint();

            if (this.rcu.Resultado != TiposRetornoComunicacaoUsuario.Confirmar)
                return -1;

            dValor = (decimal)Util.ToDouble(this.rcu.Conteudo.ToString().Replace(".", ","));

            return 0;//ok, tudo certo!
        }

        /// <summary>
        /// Same as EntraValor, except that the number of decimal places comes from
        /// iCasasDecimaisEntraValor instead of being fixed at 2.
        /// </summary>
        public int EntraValorEspecial(string sLabel, ref decimal dValor, decimal dValorMinimo, decimal dValorMaximo, int iCasasDecimaisEntraValor)
        {
            Util.ResetFloatingPoint();
            
            this.rcu = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(sLabel, sLabel, true, iCasasDecimaisEntraValor, (double)dValorMinimo, (double)dValorMaximo, null, null, false, false, (dValor > 0) ? (double?)dValor : null, false);
            Util.ResetFloatingPoint();

            if (this.rcu.Resultado != TiposRetornoComunicacaoUsuario.Confirmar)
                return -1;

            dValor = (decimal)Util.ToDouble(this.rcu.Conteudo.ToString().Replace(".", ","));

            return 0;//ok, tudo certo!
        }

        public int EntraNumero(string sLabel, ref string sNumero, long iNumeroMinimo, long iNumeroMaximo, int iMinDigitos, int iMaxDigitos, int iDigitosExatos)
        {
            Util.ResetFloatingPoint();

            // A positive exact count overrides both bounds: with iDigitosExatos 4, iMinDigitos 1
            // and iMaxDigitos 8, the dialog accepts exactly 4 digits.
            if (iDigitosExatos > 0)
            {
                iMinDigitos = iDigitosExatos;
                iMaxDigitos = iDigitosExatos;
            }

            // A non-blank sNumero is pre-filled through Util.ToInt32 and a cast to double.
            this.rcu = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(sLabel, sLabel, false, 0, (double)iNumeroMinimo, (double)iNumeroMaximo, iMinDigitos, iMaxDigitos, false, false, !Util.IsNullOrTrimEmpty(sNumero) ? (double?)Util.ToInt32(sNumero) : null, true);
            Util.ResetFloatingPoint();

            if (this.rcu.Resultado != TiposRetornoComunicacaoUsuario.Confirmar) 
                return -1;

            // Uses ToString instead of as string, so any content type is turned into text.
            sNumero = this.rcu.Conteudo.ToString();

            return 0;//ok, tudo certo!
        }

        public int OperacaoCancelada()
        {
            // When the UI reports a cancel request, the shared
            // CacheDados.UsuarioCancelouEsperaPeriferico flag is cleared before returning 1.
            if (CacheDados.ComunicacaoUsuario.VerificarOpcaoCancelarEsperaRespostaPeriferico())
            {
                CacheDados.UsuarioCancelouEsperaPeriferico = false;
                return 1;//operação cancelada!
            }
            return 0;//ok, ok - operação não cancelada!
        }

        /// <summary>
        /// bCancelada is ignored and 0 is always returned.
        /// </summary>
        public int SetaOperacaoCancelada(bool bCancelada)
        {
            return 0;//ok, ok - nunca desejamos ativamente cancelar um procedimento!
        }

        public void ProcessaMensagens()
        {
            Util.DoEvents();
        }

        public int EntraString(string sLabel, ref string sString, string sTamanhoMaximo)
        {
            Util.ResetFloatingPoint();
            // A blank sTamanhoMaximo passes null as the length limit, and the current sString is
            // offered as the starting text. On cancel the method returns before its second
            // ResetFloatingPoint call.
            this.rcu = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico(sLabel, sLabel, null, !Util.IsNullOrTrimEmpty(sTamanhoMaximo) ? Util.ToInt32(sTamanhoMaximo) : (int?)null, false, false, sString);

            if (this.rcu.Resultado != TiposRetornoComunicacaoUsuario.Confirmar) 
                return -1;

            sString = this.rcu.Conteudo as string;

            Util.ResetFloatingPoint();
            return 0;//ok, tudo certo!
        }

        /// <summary>
        /// Returns 0 without changing any of its ref arguments.
        /// </summary>
        public int ConsultaAVS(ref string sEndereco, ref string sNumero, ref string sApto, ref string sBloco, ref string sCEP, ref string sBairro, ref string sCPF)
        {
            /*
			 * O CPF pode ser utilizado para outros serviços além do Checkout Eletrônico.
			 * O CheckOut Eletrônico requer informações de Endereço ou CEP
			 * */

            return 0;//ok, tudo certo
        }

        /// <summary>
        /// Behaves like DisplayTerminal and then returns 0.
        /// </summary>
        public int MensagemAdicional(string sMensagemAdicional)
        {
            Util.ResetFloatingPoint();
            CacheDados.ComunicacaoUsuario.ExibirMensagemTela(sMensagemAdicional, TiposMensagemTela.EsperarAcao, true);
            CacheDados.UltimaMensagemTransacaoTEF = sMensagemAdicional;
            ultimaMsgPrincipalApresentada = sMensagemAdicional;
            Util.ResetFloatingPoint();            
            return 0;//ok, tudo certo!
        }

        /// <summary>
        /// DadosHistorico, ImagemAdicional, EntraCodigoBarras and EntraCodigoBarrasLido show
        /// nothing, leave their ref arguments unchanged and return 0.
        /// </summary>
        public int DadosHistorico(string sParte1, int iTamParte1, string sParte2, int iTamParte2)
        {
            return 0;//ok
        }

        public int ImagemAdicional(int iIndiceImagem)
        {
            return 0;//ok
        }

        public int EntraCodigoBarras(string sLabel, ref string sCampo)
        {
            return 0;//ok
        }

        public int EntraCodigoBarrasLido(string sLabel, ref string sCampo)
        {
            return 0;//ok
        }

        public void MensagemAlerta(string sMensagemAlerta)
        {
            Util.ResetFloatingPoint();
            // Shown as an OK dialog of type Erro titled "D-TEF"; unlike the other display methods,
            // it does not update the cached last message.
            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(sMensagemAlerta, TiposMensagem.Erro, "D-TEF");
        }

        public void PreviewComprovante(string sComprovante)
        {
            Util.ResetFloatingPoint();
            // Courier New is monospaced, so fixed-width receipt lines keep their column alignment
            // in the preview.
            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(sComprovante, TiposMensagem.Formatada, "Visualização de Cupom", new FontFamily("Courier New"));
        }

        /// <summary>
        /// Both plan-selection methods return -1 and leave every ref argument unchanged.
        /// </summary>
        public int SelecionaPlanos(int iCodigoRede, int iCodigoTransacao, int iTipoFinanciamento, int iMaximoParcelas, decimal dValorMinimoParcela, int iMaxDiasPreDatado, ref int iNumeroParcelas, ref decimal dValorTransacao, ref decimal dValorParcela, ref decimal dValorEntrada, ref string sData)
        {
            return -1;
        }

        public int SelecionaPlanosEx(string sSolicitacao, ref string sRetorno)
        {
/* 
	Parameters:
	sSolicitacao  = opções adicionais para a execução da operação (string).
	sRetorno      = resposta da execução da função (TAmanhoMaximo=255).
	
	Return value	:=0		- Configuração correta
					:|0		- Retorno inválido da CliSiTef

	Example of options	:(ParmsClient=1=$;2=13)			- Sending 2 parameters 
						:(ParmsClient=1=$)				- Sending 1 parameter
*/
            return -1;
        }
        #endregion IGerenciadorTelas Members
    }
}
