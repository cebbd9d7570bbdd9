/*
 * Works out whether an electronic invoice (NF-e) can be issued and cancels a sale's payments,
 * escalating to a full cancellation when needed. GerarNFe checks customer data only when no NFC-e
 * was produced, and prefers the registered customer over the walk-in one. CancelarPagamentosVenda
 * reads the class's current sale and may set a by-reference flag for its caller. Static fields
 * keep process-wide state: a last GT value, two per-PDV dictionaries, and the single last
 * validated sale item.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business
{
    public static partial class PDV
    {
        #region CONSTANTES
        public delegate void DelegateEventoSolicitacaoEncerramento(bool finalizarSistema);

        #endregion

        #region ATRIBUTOS PRIVADOS DE CLASSE
        private static double ultimoGT = 0;

        /// <summary>
        /// Guarda, por id do PDV da Cobertura, a data e hora da última verificação
        /// do PDV responsável pelo fechamento de encerrantes.
        /// </summary>
        private static Dictionary<int, DateTime> dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura = null;

        /// <summary>
        /// Guarda, por id do PDV da Cobertura, o id do PDV responsável pelo fechamento de encerrantes.
        /// </summary>
        private static Dictionary<int, int> idPDVResponsavelFechamentoEncerrantes_PorCobertura = null;
        #endregion

        #region ATRIBUTOS E CLASSES PRIVADOS DE CLASSE

        // Contém os dados do último item de venda que teve todas as validações finalizadas com sucesso.
        internal static class dadosUltimoItemVendaValidado
        {
            /// <summary>
            /// These static properties form a single process-wide slot, so each new successful
            /// validation overwrites the previous item's data.
            /// </summary>
            public static int IdEntidade { get; set; }
            public static TiposEntidadeItemVenda TipoEntidade { get; set; }
            public static int NumeroItem { get; set; }
            public static double QuantidadeValidada { get; set; }
            public static int IdVenda { get; set; }
            public static DateTime HoraValidacao { get; set; }
        }
        #endregion

        #region MÉTODOS

        /// <summary>
        /// Returns true only when gerouNFCe is false and the customer validation passes. For
        /// example, if an NFC-e was already issued, the result is false and no validation runs. The
        /// parameter VendaAtual, not the class member of the same name, is the sale that gets read.
        /// </summary>
        public static bool GerarNFe(bool gerouNFCe, Data.Venda VendaAtual)
        {
            bool gerarNFe = false;
            if (gerouNFCe == false)
            {
                object dadosClienteEmissaoNFe;
                // The registered customer takes precedence. The walk-in customer data is used only
                // when Cliente is null, and both go to the same validator as an object.
                if (VendaAtual.Cliente != null)
                {
                    dadosClienteEmissaoNFe = VendaAtual.Cliente;
                    gerarNFe = NotaFiscalEletronica.ValidarDadosClienteEmissaoNFe(dadosClienteEmissaoNFe);
                }
                else
                {
                    dadosClienteEmissaoNFe = VendaAtual.ClienteAvulso;
                    gerarNFe = NotaFiscalEletronica.ValidarDadosClienteEmissaoNFe(dadosClienteEmissaoNFe);
                }
            }
            return gerarNFe;
        }

        internal static void CancelarPagamentosVenda(ref bool retornarCaixaLivre)
        {
            // Se houver algum pagamento confirmado realizado via TEF Discado, então
            // não é possível cancelar apenas os pagamentos, deve-se cancelar a venda 
            // completa.
            if (TEF.ExistemTransacoesTEFDiscadoConfirmadas())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("Existe um pagamento confirmado realizado via TEF Discado,\n" +
                    "então não é possível cancelar apenas os pagamentos.\nO cancelamento completo da venda será realizado.", TiposMensagem.Informacao);
                // Cancels the class's current sale as a whole instead of only its payments.
                CancelarVenda(VendaAtual, false, true, true);
                // The flag is set only in this branch; otherwise the caller's value is left as it
                // was.
                retornarCaixaLivre = true;
            }
            else // Chama o método que cancela somente os pagamentos da Venda
                Venda.CancelarPagamentos(VendaAtual);
        }

        #endregion
    }
}
