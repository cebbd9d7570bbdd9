/*
 * Runs the register's cash-movement actions. Withdrawal and expense both open a MovimentoCaixa
 * dialog of the matching type, send the entered amount to the ECF through EmitirSangria, and save
 * the movement only when the ECF accepts it. Before that dialog, a withdrawal may offer a menu
 * that instead generates or deletes withdrawals from safe deposits. A revenue entry saves nothing
 * here: it is stored as PDV.ReceitaAtual and handed to the payment screen, where the payment event
 * and finalizarOperacao complete or undo it.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Usuario = Melnorel.RenlaZa.Data.Usuario;

namespace Melnorel.RenlaZa.UI
{
    public partial class PDV : BaseWindow
    {
        #region Operações
        private void sangria()
        {
            // Starts true. Menu options 2 and 3 clear it, so the manual withdrawal dialog below is
            // skipped.
            bool movimentoCaixaLancado = true;
            #region Verifica se a sangria será comum ou a partir de depósitos em cofres
            string tempoPermanenciaSangriaComoPendente = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ConfigSatelliteTempoPermanenciaSangriaComoPendente);
            bool caixaLivre = true;

            // The menu appears only when this profile value is exactly "s". Any other value goes
            // straight to the ordinary withdrawal dialog.
            if (tempoPermanenciaSangriaComoPendente == "s")
            {
                List<ItemListaOpcoes> itensListaOpcoes = new List<ItemListaOpcoes>();
                itensListaOpcoes.Add(new ItemListaOpcoes(1, "Sangria comum"));
                itensListaOpcoes.Add(new ItemListaOpcoes(2, "Sangria a partir de depósito em cofres Brinks"));

                // The profile value is cast to TiposPermissaoExclusaoDepositosCofre. The deletion
                // option appears only for values above Nenhum, and the same permission is passed
                // to ExcluirSangriasDepositosCofres.
                TiposPermissaoExclusaoDepositosCofre permissaoExclusaoDepositoCofre = (TiposPermissaoExclusaoDepositosCofre)Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermissaoExclusaoDepositosCofreBrinks));
                if (permissaoExclusaoDepositoCofre > TiposPermissaoExclusaoDepositosCofre.Nenhum)
                    itensListaOpcoes.Add(new ItemListaOpcoes(3, "Exclusão de depósitos em cofres Brinks"));

                // Cancel leaves without recording any movement. Option 1 matches neither check
                // below, so it behaves as if the menu had never been shown.
                RetornoComunicacaoUsuario retornoComunicacaoUsuario = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Sangria", itensListaOpcoes, true, false, "Selecione o tipo de operação");
                if (retornoComunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                    return;

                if ((retornoComunicacaoUsuario.Conteudo as ItemListaOpcoes).Id == 2)
                {
                    // The business layer generates the withdrawals from the deposits. No dialog,
                    // ECF output or drawer opening follows.
                    Business.Caixa.GerarSangriasDepositosBrinks();
                    movimentoCaixaLancado = false;
                    caixaLivre = false;
                }
                else if ((retornoComunicacaoUsuario.Conteudo as ItemListaOpcoes).Id == 3)
                {
                    Business.Caixa.ExcluirSangriasDepositosCofres(permissaoExclusaoDepositoCofre);
                    movimentoCaixaLancado = false;
                    caixaLivre = false;
                }
            }

            #endregion

            if(movimentoCaixaLancado)
            { 
                MovimentoCaixa janelaSangria = new MovimentoCaixa();
                janelaSangria.Owner = UIFunctions.ObterJanelaAtiva();
                janelaSangria.TipoMovimentoCaixa = TiposMovimentoCaixa.Sangria;
                // A false dialog result or a null movement records nothing.
                if (janelaSangria.ShowDialog().Value && janelaSangria.MovimentoCaixaCriado != null)
                {
                    Sangria movimento = (Sangria)janelaSangria.MovimentoCaixaCriado;
                    // Id is reset to 0 before the ECF call and the save. The expense path does not
                    // reset it.
                    movimento.Id = 0;

                    // The ECF is driven first. If it reports failure, the movement is not saved
                    // and the drawer stays shut, so only withdrawals the ECF accepted reach the
                    // database.
                    bool efetivadaECF = ComunicacaoECF.EmitirSangria(movimento.Valor);

                    if (efetivadaECF)
                    {
                        Business.Caixa.SalvarMovimentoCaixa(movimento, true);

                        if (caixaLivre)
                            Business.PDV.AbrirGavetaSangria();
                    }
                }
            }
        }

        private void despesa()
        {
            //Verifica se o lançamento de despesa necessita de autorização através de um usuário do tipo "Supervisor"
            string configDespesaSomenteForaDoCaixa = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ConfigDespesaSomenteForaDoCaixa); //Perfil: "CF Despesa somente fora do caixa"
            // When the profile is "s", a Supervisor must authorise with a password. A null user
            // aborts the expense; otherwise the authorising user's Id is written to the audit
            // trail before the dialog opens.
            if (configDespesaSomenteForaDoCaixa == "s")
            {
                Usuario usuarioAutorizado = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Lançamento de despesa", PapeisUsuario.Supervisor);
                if (usuarioAutorizado == null)
                    return;

                Auditoria.Registrar("Lançamento de despesa autorizado através de senha", OperacoesTrilhaAuditoria.AutorizacaoNecessaria, usuarioAutorizado.Id);
            }

            MovimentoCaixa janelaDespesa = new MovimentoCaixa();
            janelaDespesa.Owner = UIFunctions.ObterJanelaAtiva();
            janelaDespesa.TipoMovimentoCaixa = TiposMovimentoCaixa.Despesa;
            if (janelaDespesa.ShowDialog().Value && janelaDespesa.MovimentoCaixaCriado != null)
            {
                Despesa movimento = (Despesa)janelaDespesa.MovimentoCaixaCriado;

                // Expenses go through the same ECF call as withdrawals and are saved only when it
                // succeeds.
                bool efetivadaECF = ComunicacaoECF.EmitirSangria(movimento.Valor);

                if (efetivadaECF)
                {
                    Business.Caixa.SalvarMovimentoCaixa(movimento, true);
                }
            }
        }

        private void receita()
        {
            MovimentoCaixa janelaReceita = new MovimentoCaixa();
            janelaReceita.Owner = UIFunctions.ObterJanelaAtiva();
            janelaReceita.TipoMovimentoCaixa = TiposMovimentoCaixa.Receita; ;
            if (janelaReceita.ShowDialog().Value && janelaReceita.MovimentoCaixaCriado != null)
            {
                Receita movimento = (Receita)janelaReceita.MovimentoCaixaCriado;

                // Nothing is saved here. The payment event and finalizarOperacao read
                // PDV.ReceitaAtual to get its balance and to finish or undo it.
                Business.PDV.ReceitaAtual = movimento;

                // The payment screen opens for the revenue's full Valor, with no sale attached.
                TelaPDV.ApresentarTelaPagamento(false, null, movimento.Valor, false, true, movimento);
            }
        }

        private void informarDescontoAcrescimoItem()
        {
        }

        #endregion
    }
}
