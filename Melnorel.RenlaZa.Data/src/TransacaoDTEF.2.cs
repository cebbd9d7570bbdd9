using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Melnorel.RenlaZa.Data
{
    public class TransacaoDTEF
    {
        /// <summary>
        /// New transactions require confirmation by default; operations that do not need it must
        /// set ExigeConfirmacao to false explicitly.
        /// </summary>
        public TransacaoDTEF()
        {
            ExigeConfirmacao = true;
        }

        public DateTime DataHora { get; set; }
        public int BinCartao { get; set; }
        public string CodigoAutorizacao { get; set; }

        public string NSU_DTEF { get; set; }

        public string NSUHost { get; set; }

        public int CodigoRede { get; set; }
        public int CodigoBandeira { get; set; }
        public string NomeInstituicao { get; set; }
        public string CodigoEstabelecimento { get; set; }
        public bool CartaoCombustivelValeCard { get; set; }

        public int NumeroParcelas { get; set; }
        public Enum.TiposPagamentoTEF TipoPagamentoTEF { get; set; }
        public Enum.CondicoesPagamentoTEF CondicaoPagamentoTEF { get; set; }

        public string ComprovanteVia1 { get; set; }
        public string ComprovanteVia2 { get; set; }

        /// <summary>
        /// Monetary amounts here are stored as double, so sums can carry binary rounding.
        /// </summary>
        public double Valor { get; set; }

        public double ValorSaque { get; set; }
        public int QuantidadeItens { get; set; }
        public double ValorDesconto { get; set; }
        public string CodigoAutenticacaoCheque { get; set; }
        /// <summary>
        /// Link back to the pending confirmation this transaction belongs to; it can be null when
        /// no pendency was created.
        /// </summary>
        public PendenciaTEF Pendencia { get; set; }

        /// <summary>
        /// Número para controle de transação TEF.
        /// Emissão de comprovantes, confirmações, etc.
        /// </summary>
        public int NumeroControle { get; set; }

        /// <summary>
        /// Função do TEF usada
        /// </summary>
        public Enum.FuncoesEspecificasTEF FuncaoTEFUsada { get; set; }

        public string CNPJRedeAdquirente { get; set; }

        /// <summary>
        /// Exige confirmação da transação pelo operador caso dê erro de comunicação com o Host.
        /// Alguns tipos de operação como Catalogar Cupom(desconto) não necessitam de confirmação.
        /// </summary>
        public bool ExigeConfirmacao { get; set; }

        /// <summary>
        /// Somente para impressão no cupom do nome de portador quando necessário
        /// Não é salva no banco, somente utilizada para emissão de comprovantes.
        /// </summary>
        public string NomePortadorCartao { get; set; }

        /// <summary>
        /// Somente para impressão no cupom do vencimento do cartão quando necessário
        /// Não é salva no banco, somente utilizada para emissão de comprovantes.
        /// </summary>
        public string VencimentoCartao { get; set; }

        /// <summary>
        /// Somente para impressão no cupom dos últimos dígitos do cartão quando necessário
        /// Não é salva no banco, somente utilizada para emissão de comprovantes.
        /// </summary>
        public string UltimosQuatroDigitosCartao { get; set; }

        /// <summary>
        /// Guarda temporariamente para posteriormente ser utilizado o código da bandeira (4003) e não bandeira rede (100)
        /// </summary>
        public int CodigoBandeiraRede { get; set; }
    }
}
