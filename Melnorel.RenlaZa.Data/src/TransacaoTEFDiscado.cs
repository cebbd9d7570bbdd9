/*
 * Holds the outcome of a transaction handled through a GerenciadorTEFDiscado. The manager names an
 * executable and its request, response, confirmed, pending-backup and earlier-pending folders,
 * plus an Inicializado flag. The transaction keeps the authorization flags, the source file,
 * receipt lines for each copy, amounts, card data and, for cheques, the bank and cheque fields.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class TransacaoTEFDiscado
    {
        public GerenciadorTEFDiscado Gerenciador { get; set; }

        public bool Autorizada { get; set; }
        public bool ArquivoValido { get; set; }
        /// <summary>
        /// Four receipt layouts, each kept as a list of lines: single copy, customer copy, merchant
        /// copy and reduced coupon. The class creates none of them, so each stays null until it is
        /// set.
        /// </summary>
        public List<string> LinhasComprovanteViaUnica { get; set; }
        public List<string> LinhasComprovanteViaCliente { get; set; }
        public List<string> LinhasComprovanteViaEstabelecimento { get; set; }
        public List<string> LinhasComprovanteCupomReduzido { get; set; }
        /// <summary>
        /// Whether the receipt copies are to be shown and printed. Starts true; a caller that must
        /// not print them sets it to false.
        /// </summary>
        public bool ViasApresentar { get; set; } = true;
        public long IDTransacao { get; set; }
        public string MensagemOperador { get; set; }
        public string MensagemCliente { get; set; }
        public string NomeRede { get; set; }
        public string Finalizacao { get; set; }
        public string NSUTransacao { get; set; }
        public int IdentificacaoOperacao { get; set; }
        public double Valor { get; set; }
        public string CodigoAutorizacao { get; set; }
        /// <summary>
        /// Date and time are kept in two separate DateTime fields, so combining them means taking
        /// the date part of Data and the time part of Hora.
        /// </summary>
        public DateTime Data { get; set; }
        public DateTime Hora { get; set; }
        public string ArquivoOrigem { get; set; }
        public TiposPagamentoTEF TipoPagamentoTEF { get; set; }
        public CondicoesPagamentoTEF CondicaoPagamentoTEF { get; set; }
        public TiposTransacaoTEFDiscado TipoTransacao { get; set; }
        public TiposMoedaTEFDiscado Moeda { get; set; }
        public int NumeroParcelas { get; set; }
        public string NomeCartao { get; set; }
        
        public double ValorSaque { get; set; }   //Apenas Débito
        public double ValorDesconto { get; set; }  //Débito e cancelamento tipo débito

        // Apenas pagamento por cheque
        public string Banco { get; set; }
        public string Agencia { get; set; }
        public string ContaCorrente { get; set; }
        public string NumeroCheque { get; set; }
        /// <summary>
        /// Holds the cheque authentication. It can be filled in after the file is read, so it may
        /// be empty while the other cheque fields are already set.
        /// </summary>
        public string AutenticacaoCheque { get; set; }   // Em caso de cheques de outra rede, a autenticação do cheque nem sempre vem no arquivo de transação. Então o campo será preenchido com o valor correto ao digitar o número da senha na GerenciadorWindows para o TEF Discado
        public string CPF_CNPJ_Cheque { get; set; }
        public DateTime DataCheque { get; set; }

        public string NSUTransacaoCancelada { get; set; }
    }

    /// <summary>
    /// Holds one manager's settings. The folder fields are plain paths, and Inicializado is a flag
    /// that callers set and read.
    /// </summary>
    public class GerenciadorTEFDiscado
    {
        public int CodigoInterno { get; set; }
        public string Nome { get; set; }
        public string PastaRequisicao { get; set; }
        public string PastaResposta { get; set;}
        public string Executavel { get; set; }
        public string PastaTransacoesConfirmadas { get; set; }
        public string PastaBackupTransacaoPendente { get; set; }
        public string PastaTransacoesPendentesAnteriores { get; set; }
        public bool Inicializado { get; set; }
    }
}
