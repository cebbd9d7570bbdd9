using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Operações do menu de opções sobre documentos fiscais do lançamento selecionado (NF-e, RPS) e textos de
    /// situação que as demais partes da tela chamam.
    /// </summary>
    public partial class TelaUltimosLancamentos : UserControl
    {
        /// <summary>
        /// Frase com a quantidade de lançamentos listados (singular ou plural).
        /// </summary>
        private void atualizarFraseContagemDocumentos()
        {
            int quantidade = lancamentos == null ? 0 : lancamentos.Count;
            textBlockQtdLancamentos.Text = string.Format("Fo{1} encontrado{2} {0} documento{2} através dos critérios informados", quantidade, quantidade > 1 ? "ram" : "i", quantidade > 1 ? "s" : "");
        }

        /// <summary>
        /// Situação do último envio do comprovante por e-mail; oculto quando a venda não teve envio.
        /// </summary>
        private void atualizarTextoSituacaoUltimoEmailEnviado(Data.LancamentoGenerico lancamento)
        {
            Data.EnvioEmail email = lancamento == null || lancamento.Venda == null ? null : lancamento.Venda.DadosBasicosUltimoEnvioEmailComprovante;
            if (email == null)
            {
                textBlockSituacaoEnvioEmail.Visibility = Visibility.Collapsed;
                return;
            }
            textBlockSituacaoEnvioEmail.Text = string.Format("Último envio do comprovante por e-mail: {0} ({1})", email.Situacao, email.Destinatarios);
            textBlockSituacaoEnvioEmail.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Reenvia o RPS rejeitado à prefeitura; com trocarNumero, o RPS recebe antes o próximo número.
        /// </summary>
        private void reenviarRPSRejeitado(Data.LancamentoGenerico lancamento, bool trocarNumero)
        {
            Data.Venda venda = Business.Venda.RecuperarPorId(lancamento.Venda.Id);
            if (trocarNumero && !Business.NFSe.TrocarNumeroRPS(ref venda))
                return;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Enviando o RPS para a prefeitura");
            string msgErro;
            bool sucesso = Business.NFSe.SolicitarAutorizacaoRPS(venda, out msgErro);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            lancamento.Venda = venda;
            mostrarTextoSituacaoNFSeVenda(venda);
            lancamento.NotificarAlteracaoNumeroDocumento();
            lancamento.NotificarAlteracaoSituacaoDocumento();

            if (!sucesso)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível reenviar o RPS." + (Util.IsNullOrTrimEmpty(msgErro) ? string.Empty : "\r\n\r\n" + msgErro), TiposMensagem.Erro);
        }

        /// <summary>
        /// Pede o cancelamento da NF-e da venda; sem confirmacaoJaObtida, pergunta antes ao operador.
        /// </summary>
        private void solicitarCancelamentoOuExclusaoNFe(Data.LancamentoGenerico lancamento, bool confirmacaoJaObtida)
        {
            if (lancamento.Venda.NotaFiscal == null)
                return;
            if (!confirmacaoJaObtida && !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Confirma o cancelamento da NF-e desta venda?", TiposMensagem.Pergunta))
                return;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Solicitando o cancelamento da NF-e");
            NFModelo1 nota = Business.Venda.RecuperarNfModelo1PorId(lancamento.Venda.NotaFiscal.Id);
            bool erroRetorno;
            string retorno = NotaFiscalEletronica.RealizarOperacaoNFe(nota, "cancelar", out erroRetorno);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            lancamento.Venda.NotaFiscal.Situacao = nota.Situacao;
            lancamento.Venda.NotaFiscal.StatusPFWin = nota.StatusPFWin;
            textBlockNfEmitida.Text = definirTextoSituacaoNFVenda(nota);
            lancamento.NotificarAlteracaoNF();

            if (!Util.IsNullOrEmpty(retorno))
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retorno, erroRetorno ? TiposMensagem.Erro : TiposMensagem.Informacao);
        }

        /// <summary>
        /// Nota recusada com o perfil da empresa que permite apagá-la e criar outra: cancela a atual e emite uma nova.
        /// </summary>
        private void TrataNotaRecusada(Data.LancamentoGenerico lancamento)
        {
            solicitarCancelamentoOuExclusaoNFe(lancamento, false);
            if (lancamento.Venda.NotaFiscal != null && lancamento.Venda.NotaFiscal.Situacao != SituacoesNotaFiscal.Negada)
                solicitarEmissaoNFe(lancamento);
        }

        /// <summary>
        /// Emite uma NF-e para a venda, depois da confirmação do operador; falso quando não foi emitida.
        /// </summary>
        private bool solicitarEmissaoNFe(Data.LancamentoGenerico lancamento)
        {
            if (!NotaFiscalEletronica.VerificarPermissaoGeracaoNFe())
                return false;
            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja emitir uma NF-e para esta venda?", TiposMensagem.Pergunta))
                return false;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Emitindo a NF-e");
            Data.Venda venda = Business.Venda.RecuperarPorId(lancamento.Venda.Id);
            NFModelo1 nota = NotaFiscalEletronica.EmitirNotaFiscalEletronica(venda);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            if (nota == null)
                return false;

            venda.NotaFiscal = nota;
            lancamento.Venda = venda;
            textBlockNfEmitida.Text = definirTextoSituacaoNFVenda(nota);
            textBlockNfEmitida.Visibility = Visibility.Visible;
            lancamento.NotificarAlteracaoNF();
            return true;
        }
    }
}
