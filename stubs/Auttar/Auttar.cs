/*
 * Stand-in for the Auttar TEF client (the card-payment client that talks to the Auttar server), which no package
 * registry serves: it is a payment terminal/server client. Only the members the business layer (TEF) calls.
 * Inicializar starts the client for a PDV; IniciarConjuntoTransacoes opens a transaction set; RealizarTransacao
 * authorises a credit or debit sale (or a reversal naming the original NSU) and fills the TransacaoAuttar from its
 * inputs: NSU from a counter, authorisation code from the NSU, value and time, and both receipt copies built from
 * these values. Authorised transactions stay pending until FinalizarConjuntoTransacoes confirms or undoes them.
 * MenuOperacoesPagamento shows the client's operation menu through CacheDados.ComunicacaoUsuario. An operation
 * without an amount (the till's administrative call) opens the client's administrative menu the same way:
 * cancellation of a confirmed transaction whose NSU the operator types (a cancellation transaction of its amount,
 * naming that NSU, with its receipts) or reprint of the last receipts; either stays pending until it is finalised,
 * and a confirmed cancellation takes the original off the confirmed ones.
 * Refusal for tests: with the environment variable AUTTAR_RECUSAR set (not empty) Inicializar fails and every
 * transaction is refused; without Inicializar every transaction is refused too.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa
{
    public static class Auttar
    {
        public enum TiposOperacaoAuttar
        {
            [Description("Não selecionada")]
            NaoSelecionada = 0,
            [Description("Crédito")]
            VendaCredito = 1,
            [Description("Débito")]
            VendaDebito = 2
        }

        private static int idPDVInicializado = 0;
        private static int ultimoNSU = 0;
        // Authorised and not yet finalised, by NSU; confirmed ones, by NSU, with their value.
        private static readonly Dictionary<string, TransacaoAuttar> transacoesPendentes = new Dictionary<string, TransacaoAuttar>();
        private static readonly Dictionary<string, TransacaoAuttar> transacoesConfirmadas = new Dictionary<string, TransacaoAuttar>();
        private static TransacaoAuttar ultimaTransacao;

        private static bool recusar
        {
            get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AUTTAR_RECUSAR")); }
        }

        public static ResultadoMetodo Inicializar(int idPDV)
        {
            if (recusar)
            {
                idPDVInicializado = 0;
                return new ResultadoMetodo(false, "Servidor Auttar não respondeu.");
            }
            idPDVInicializado = idPDV;
            return new ResultadoMetodo(true);
        }

        public static ConjuntoTransacoesAuttar IniciarConjuntoTransacoes(int identificacaoOperacao, DateTime dataHora)
        {
            return new ConjuntoTransacoesAuttar() { IdentificacaoOperacao = identificacaoOperacao, DataHoraOperacao = dataHora };
        }

        public static TiposOperacaoAuttar MenuOperacoesPagamento()
        {
            List<ItemListaOpcoes> opcoes = new List<ItemListaOpcoes>();
            foreach (TiposOperacaoAuttar tipo in Enum.GetValues(typeof(TiposOperacaoAuttar)))
                if (tipo != TiposOperacaoAuttar.NaoSelecionada)
                    opcoes.Add(new ItemListaOpcoes((int)tipo, Util.GetDescription(tipo), false));

            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Auttar", opcoes, false, false);
            if (retorno == null || retorno.Resultado != TiposRetornoComunicacaoUsuario.Confirmado || !(retorno.Conteudo is ItemListaOpcoes))
                return TiposOperacaoAuttar.NaoSelecionada;
            return (TiposOperacaoAuttar)(retorno.Conteudo as ItemListaOpcoes).Id;
        }

        /// <summary>
        /// nsuCTFTransacaoOriginal above 0 makes the transaction a reversal of that NSU.
        /// </summary>
        public static bool RealizarTransacao(ref TransacaoAuttar transacao, TiposOperacaoAuttar tipo, DateTime dataHora, double valor, int identificacaoOperacao, int numeroTransacao, int nsuCTFTransacaoOriginal)
        {
            transacao = null;
            if (recusar || idPDVInicializado <= 0 || tipo == TiposOperacaoAuttar.NaoSelecionada || valor < 0d)
                return false;
            if (valor == 0d)
                return realizarTransacaoAdministrativa(ref transacao, dataHora, identificacaoOperacao, numeroTransacao);

            string nsu = (++ultimoNSU).ToString("000000");
            bool credito = tipo == TiposOperacaoAuttar.VendaCredito;
            bool estorno = nsuCTFTransacaoOriginal > 0;

            transacao = new TransacaoAuttar();
            transacao.DataHora = dataHora;
            transacao.NSU_CTF = nsu;
            transacao.NSUHost = identificacaoOperacao.ToString("000000") + nsu;
            transacao.CodigoAutorizacao = ((Math.Abs((nsu + valor.ToString("0.00") + dataHora.ToString("HHmmss")).GetHashCode()) % 1000000)).ToString("000000");
            transacao.NumeroTransacao = numeroTransacao;
            transacao.Valor = Math.Round(valor, 2);
            transacao.NumeroParcelas = 1;
            transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
            transacao.TipoPagamentoTEF = credito ? TiposPagamentoTEF.CartaoCredito : TiposPagamentoTEF.CartaoDebito;
            transacao.FuncaoTEFUsada = estorno ? FuncoesEspecificasTEF.Cancelamento : (credito ? FuncoesEspecificasTEF.Credito : FuncoesEspecificasTEF.Debito);
            transacao.NSU_CTF_TransacaoACancelar = estorno ? nsuCTFTransacaoOriginal.ToString("000000") : null;
            transacao.NomeAutorizadora = credito ? "CREDITO" : "DEBITO";
            transacao.ExigeConfirmacao = true;

            string operacao = (estorno ? "ESTORNO " : string.Empty) + (credito ? "VENDA CREDITO" : "VENDA DEBITO");
            transacao.ComprovanteVia1 = montarComprovante("VIA ESTABELECIMENTO", operacao, transacao, identificacaoOperacao);
            transacao.ComprovanteVia2 = montarComprovante("VIA CLIENTE", operacao, transacao, identificacaoOperacao);

            transacoesPendentes[nsu] = transacao;
            ultimaTransacao = transacao;
            return true;
        }

        /// <summary>
        /// The client's administrative menu: a cancellation of a confirmed transaction named by its NSU, or the reprint
        /// of the last receipts. Nothing chosen, or an NSU not confirmed here, gives no transaction.
        /// </summary>
        private static bool realizarTransacaoAdministrativa(ref TransacaoAuttar transacao, DateTime dataHora, int identificacaoOperacao, int numeroTransacao)
        {
            List<ItemListaOpcoes> opcoes = new List<ItemListaOpcoes> { new ItemListaOpcoes(1, "Cancelamento", false), new ItemListaOpcoes(2, "Reimpressão", false) };
            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Auttar - Funções administrativas", opcoes, false, false);
            if (retorno == null || retorno.Resultado != TiposRetornoComunicacaoUsuario.Confirmado || !(retorno.Conteudo is ItemListaOpcoes))
                return false;
            if ((retorno.Conteudo as ItemListaOpcoes).Id == 2)
            {
                if (ultimaTransacao == null)
                    return false;
                transacao = new TransacaoAuttar { DataHora = dataHora, NSU_CTF = ultimaTransacao.NSU_CTF, NumeroTransacao = numeroTransacao, FuncaoTEFUsada = FuncoesEspecificasTEF.Administrativa,
                    ComprovanteVia1 = "REIMPRESSAO\r\n" + ultimaTransacao.ComprovanteVia1, ComprovanteVia2 = "REIMPRESSAO\r\n" + ultimaTransacao.ComprovanteVia2 };
                return true;
            }

            retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Auttar", "NSU da transação a cancelar", false, 0, null, null, 1, 6, false, false, null, true);
            TransacaoAuttar original;
            if (retorno == null || retorno.Resultado != TiposRetornoComunicacaoUsuario.Confirmado || retorno.Conteudo == null ||
                !transacoesConfirmadas.TryGetValue(Convert.ToInt64(retorno.Conteudo).ToString("000000"), out original))
                return false;
            TiposOperacaoAuttar tipoOriginal = original.TipoPagamentoTEF == TiposPagamentoTEF.CartaoCredito ? TiposOperacaoAuttar.VendaCredito : TiposOperacaoAuttar.VendaDebito;
            if (!RealizarTransacao(ref transacao, tipoOriginal, dataHora, original.Valor, identificacaoOperacao, numeroTransacao, Convert.ToInt32(original.NSU_CTF)))
                return false;
            transacao.BinCartao = original.BinCartao;
            return true;
        }

        /// <summary>
        /// Confirms or undoes every transaction of the set; transactions loaded from earlier pendencies (unknown to
        /// this run) are finalised the same way.
        /// </summary>
        public static bool FinalizarConjuntoTransacoes(ConjuntoTransacoesAuttar conjuntoTransacoes, bool confirmar)
        {
            if (conjuntoTransacoes == null)
                return false;
            if (conjuntoTransacoes.Transacoes == null)
                return true;

            foreach (TransacaoAuttar transacao in conjuntoTransacoes.Transacoes)
            {
                string nsu = transacao.NSU_CTF ?? string.Empty;
                transacoesPendentes.Remove(nsu);
                if (confirmar)
                {
                    if (transacao.FuncaoTEFUsada == FuncoesEspecificasTEF.Cancelamento && transacao.NSU_CTF_TransacaoACancelar != null)
                        transacoesConfirmadas.Remove(transacao.NSU_CTF_TransacaoACancelar);
                    else if (nsu.Length > 0 && transacao.FuncaoTEFUsada != FuncoesEspecificasTEF.Administrativa)
                        transacoesConfirmadas[nsu] = transacao;
                }
                transacao.Confirmada = confirmar;
            }
            return true;
        }

        private static string montarComprovante(string via, string operacao, TransacaoAuttar transacao, int identificacaoOperacao)
        {
            StringBuilder texto = new StringBuilder();
            texto.AppendLine("AUTTAR TEF");
            texto.AppendLine(via);
            texto.AppendLine(operacao);
            texto.AppendLine("PDV: " + idPDVInicializado + "  OPERACAO: " + identificacaoOperacao);
            texto.AppendLine(transacao.DataHora.ToString("dd/MM/yyyy HH:mm:ss"));
            texto.AppendLine("NSU: " + transacao.NSU_CTF + "  AUT: " + transacao.CodigoAutorizacao);
            if (transacao.NSU_CTF_TransacaoACancelar != null)
                texto.AppendLine("NSU ORIGINAL: " + transacao.NSU_CTF_TransacaoACancelar);
            texto.AppendLine("VALOR: R$ " + transacao.Valor.ToString("0.00"));
            return texto.ToString();
        }
    }
}
