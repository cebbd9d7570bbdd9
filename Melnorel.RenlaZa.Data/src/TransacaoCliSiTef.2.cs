using System;
using o = Melnorel.RenlaZa.Data.Enum;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Groups the CliSiTef transactions of one operation together with the operation they belong
    /// to.
    /// </summary>
    public class ConjuntoTransacoesCliSiTef
    {
        public ConjuntoTransacoesCliSiTef()
        {
            // Starts empty rather than null, so callers can add to it straight away.
            Transacoes = new List<TransacaoCliSiTef>();
            
        }

        public List<TransacaoCliSiTef> Transacoes { get; set; }

        public Int32 IdentificacaoOperacao { get; set; }

        public DateTime DataHoraOperacao { get; set; }

        public PendenciaTEF Pendencia { get; set; }

        public Venda Venda { get; set; }

        public Receita Receita { get; set; }

        public Quitacao Quitacao { get; set; }

        /// <summary>
        /// Only one of the linked operations is expected to be set; PagamentosOperacaoVinculada
        /// checks them in a fixed order.
        /// </summary>
        public TrocaFormasPagamento TrocaFormasPgto { get; set; }

        /// <summary>
        /// Retorna a relação de pagamentos da operação vinculada, independentemente de ela ser uma venda, receita, etc...
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<Pagamento> PagamentosOperacaoVinculada
        {
            // The order is Venda, then Receita, then Quitacao, then TrocaFormasPgto, and the first
            // one that is not null wins.
            get
            {
                if (Venda != null)
                {
                    return Venda.Pagamentos;
                }

                if (Receita != null)
                {
                    return Receita.Pagamentos;
                }

                if (Quitacao != null)
                {
                    return Quitacao.Pagamentos;
                }

                if (TrocaFormasPgto != null)
                {
                    return TrocaFormasPgto.Pagamentos;
                }
                // When nothing is linked, a new empty set is returned on each call. Items added to
                // it are not kept anywhere.
                return (new Iesi.Collections.Generic.OrderedSet<Pagamento>());
            }
        }
    }



    /// <summary>
    /// Data from one CliSiTef card, cheque or bank-agent transaction.
    /// </summary>
    public class TransacaoCliSiTef
    {                
        public DateTime DataHora { get; set; }
        public Int32 BinCartao { get; set; }
        public String CodigoAutorizacao { get; set; }
        public String NSUSitef { get; set; }
        public String NSUHost { get; set; }
        public Int32 CodigoRede { get; set; }
        public Int32 CodigoBandeira { get; set; }        
        public String NomeInstituicao { get; set; }
        public String CodigoEstabelecimento { get; set; }
        public Boolean CartaoCombustivel { get; set; }
        public Int32 NumeroParcelas { get; set; }
        public o.TiposPagamentoTEF TipoPagamentoTEF { get; set; }
        public o.CondicoesPagamentoTEF CondicaoPagamentoTEF { get; set; }
        public o.TiposTransacaoCliSiTef TipoTransacao { get; set; }
        public String ComprovanteVia1 { get; set; }
        public String ComprovanteVia2 { get; set; }
        /// <summary>
        /// Amounts are doubles, so sums of several transactions can carry rounding error.
        /// </summary>
        public Double Valor { get; set; }
        public Double ValorSaque { get; set; }
        public Int32 QuantidadeItens { get; set; }
        public Double ValorDesconto { get; set; }
        public String CodigoAutenticacaoCheque { get; set; }

        /// <summary>
        /// Propriedade para guardar o tipo de operação de correspondente
        /// bancário, enviado e retornado pelo SiTef.
        /// Esta propriedade SEMPRE DEVE SER NULL PARA OPERAÇÕES QUE NÃO SãO
        /// ORIGINADAS DO CORRESPONDENTE BANCÁRIO!
        /// </summary>
        public o.TipoOperacaoCorrespondenteBancario TipoOperacaoCorrespondenteBancario { get; set; }

        /// <summary>
        /// TRQ obtido de tags de repetição. Nem todas as transações de
        /// correspondência bancária trazem essas tags.
        /// Sempre verificar presença deste dado com: 
        /// ((TransacoesCorrespondenteBancario != null)) antes (para não dar exceção ref null)
        /// de (TransacoesCorrespondenteBancario.Count() > 0).
        /// Referência: SC003-(.223).
        /// </summary>
        public IList<TransacaoClisitefCorrespondenteBancario> TransacoesCorrespondenteBancario { get; set; }

        /// <summary>
        /// Referência: SC003-açãvel 223. Data contábil do pagamento retornado
        /// em operações de correspondência bancária.
        /// Essa tag sempre é retornada a cada transação de correspondência bancária.
        /// </summary>
        public DateTime DataContabilPagamentoCorrespondenteBancario { get; set; }
        
        /// <summary>
        /// Referência: SC003-ação 223. Valor TOTAL PAGO de todos os TÍTULOS QUITADOS em uma
        /// operação de correspondência bancária. Os valores dos títulos informados
        /// pelo  cliente devem ser somados. Caso a transação seja aprovada, esse é o
        /// valor que será lançado no Caixa Fácil.
        /// Essa tag sempre é retornada a cada transação de correspondência bancária.
        /// </summary>
        public Double ValorTotalTitulosPagosCorrespondenteBancario { get; set; }

        /// <summary>
        /// Referência: SC003-ação 223
        /// Valor de TROCO a ser dado ao cliente no caso de o Correspondente Bancário 
        /// informar que o valor do TOTAL È SUPERIOR ao valor total dos títulos 
        /// pagos e o saldo remante em Reais nããão poderá ser pago em formas de 
        /// pagamento adicionais.
        /// Essa tag NÃO É RETORNADA SEMPRE (ex: em operações futuras, ela não 
        /// aparecerá).
        /// Caso essa tag seja retornada, deve-se:
        /// 1) Desconsiderar o NumeroFormulario TEF
        /// 2) Exibir o valor no display do PDV.
        /// Essa tag sempre é retornada a cada transação de correspondência bancária.
        /// </summary>
        public Double ValorTrocoCorrespondenteBancario { get; set; }

        /// <summary>
        /// Referência: SC003-ação 223.
        /// Indica que o Correspondente Bancário abriu o relatório gerencial.
        /// </summary>
        public bool AbriuRelatorioGerencial { get; set; }

        #region TicketCar - SC023

        /// <summary>
        /// Not initialized here, so it is null until it is filled in. Check for null before
        /// enumerating it.
        /// </summary>
        public IList<ProdutoTicketCarSitef> ListaProdutosTicketCar { get; set; }

        public bool TransacaoTicketCar { get; set; }

        public String DadosParaConfirmacao { get; set; }

        #endregion
    }

    /// <summary>
    /// One product returned for a TicketCar transaction.
    /// </summary>
    public class ProdutoTicketCarSitef
    {
        public Int32 Indice { get; set; }
        public String CodigoHost { get; set; }
        public String Descricao { get; set; }
        public String TipoMercadoria { get; set; }
        public String Ramo { get; set; }
    }

    /// <summary>
    /// Classe para guardar as informações relacionadas às repetições da tag 
    /// 740-Informações de retorno de pagamentos de Correspondente Bancário. 
    /// Referência: SC003-(.223).
    /// </summary>
    public class TransacaoClisitefCorrespondenteBancario
    {
        /// <summary>
        /// TRQ sincronizador das repetições. Essa propriedade será utilizada para
        /// referenciar onde no comprovante do equipamento se encontra a Via do 
        /// Cliente e a Via do Estabelecimento. Referência: SC003-(.223).
        /// </summary>
        public Int32 Indice { get; set; }

        /// <summary>
        /// Terá como valor o Código numérico do tipo de documento que está sendo 
        /// pago. 
        /// Valores: 734329 → Título ou DOC ou TED 734337 → Conta de consumo
        /// Referência: SC003-(.223).
        /// </summary>
        public o.TipoDocumentoPagamentoConta TipoDocumentoCorrespondenteBancario { get; set; }

        /// <summary>
        /// Referência: SC003-(.223). Utilizado para armazenar no atributo 
        /// CodigoBarrasLido, CodEntrada na tabela de Correspondente Bancário.
        /// </summary>
        public String CodigoBarrasPagoCorrespondenteBancario { get; set; }

        /// <summary>
        /// Referência: SC003-(.223)
        /// </summary>
        public DateTime DataVencimentoDocumentoCorrespondenteBancario { get; set; }

        /// <summary>
        /// Referência: SC003-(.223)
        /// </summary>
        public Double ValorOriginalCorrespondenteBancario { get; set; }

        /// <summary>
        /// Referência: SC003-(.223)
        /// </summary>
        public Double ValorAcrescimoCorrespondenteBancario { get; set; }

        /// <summary>
        /// Referência: SC003-(.223)
        /// </summary>
        public Double ValorDescontoCorrespondenteBancario { get; set; }
        
        /// <summary>
        /// Referência: SC003-(.223)
        /// </summary>
        public Double ValorPagoCorrespondenteBancario { get; set; }
        
        /// <summary>
        /// Referência: SC003-(.223)
        /// </summary>
        public String NSUCorrespondenteBancario { get; set; }
        
        /// <summary>
        /// Referência: SC003-(.223)
        /// TRQ 737 – NSU. Código de autorização NSU Original. Apenas
        /// em situações de estorno de títulos.
        /// </summary>
        public String NSUCorrespondenteBancarioOriginal { get; set; }
        
        /// <summary>
        /// Referência: SC003-(.223)
        /// </summary>
        public String NSUTransacaoCorrespondenteBancario { get; set; }

        /// <summary>
        /// Referência: SC003-(.223)
        /// </summary>
        public String NSUTransacaoCorrespondenteBancarioOriginal { get; set; }
        
        /// <summary>
        /// Referência: SC003-(.223)
        /// </summary>
        public String NumeroDocumentoParaEstornoCorrespondenteBancario { get; set; }
    }
}


namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Result of one dial-up TEF transaction, read from the manager's response file.
    /// </summary>
    public class TransacaoTEFDiscado
    {
        public GerenciadorTEFDiscado Gerenciador { get; set; }
        public Boolean Autorizada { get; set; }
        public Boolean ArquivoValido { get; set; }
        /// <summary>
        /// None of the receipt line lists is initialized here, so any of them can be null when the
        /// file did not supply it.
        /// </summary>
        public List<string> LinhasComprovanteViaUnica { get; set; }
        public List<string> LinhasComprovanteViaCliente { get; set; }
        public List<string> LinhasComprovanteViaEstabelecimento { get; set; }
        public List<string> LinhasComprovanteCupomReduzido { get; set; }
        public long IDTransacao { get; set; }
        public string MensagemOperador { get; set; }
        public string MensagemCliente { get; set; }
        public string NomeRede { get; set; }
        public string Finalizacao { get; set; }
        public string NSUTransacao { get; set; }

        /// <summary>
        /// Identificador único das operações para o PDV controle que elas tem a ver
        /// com a operação mãe que originou o pedido para esta operação. 
        /// Preenchido com o identificador da operação na NFe.
        /// </summary>
        public Int32 IdentificacaoOperacao { get; set; }
        
        public double Valor { get; set; }
        
        public string CodigoAutorizacao { get; set; }

        /// <summary>
        /// The date and the time are held as two separate DateTime values. Combine them before
        /// comparing moments.
        /// </summary>
        public DateTime Data { get; set; }

        public DateTime Hora { get; set; }

        public string ArquivoOrigem { get; set; }

        public Enum.TiposPagamentoTEF TipoPagamentoTEF { get; set; }

        public Enum.CondicoesPagamentoTEF CondicaoPagamentoTEF { get; set; }

        public Enum.TiposTransacaoTEFDiscado TipoTransacao { get; set; }

        public TiposMoedaTEFDiscado Moeda { get; set; }

        public int NumeroParcelas { get; set; }

        public string NomeCartao { get; set; }

        /// <summary>
        /// Usado apenas na transação de investimento (cancelamento de compra/venda), pois neste caso o gerenciador
        /// informa o que o cliente pediu de saque na compra (para saber também o porquê da retenção da transação)
        /// </summary>
        public double ValorSaque { get; set; }

        public double ValorDesconto { get; set; }

        public String Banco { get; set; }
        public String Agencia { get; set; }
        
        public String ContaCorrente { get; set; }

        public String NumeroCheque { get; set; }

        public String AutenticacaoCheque { get; set; }

        public String CPF_CNPJ_Cheque { get; set; }

        public DateTime DataCheque { get; set; }

        /// <summary>
        /// NSU of the transaction that this one cancels.
        /// </summary>
        public String NSUTransacaoCancelada { get; set; }
    }

}
