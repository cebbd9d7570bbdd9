/*
 * Builds a fixed-width card request for a balance query, payment or cancellation, and reads the
 * fixed-width reply back into the same object. The constructor stamps a query number from the
 * clock. ToString writes that number together with the request fields. ExtrairDadosRespostaSeicon
 * fills the reply fields and checks that the reply echoes the same number.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Text;

namespace Melnorel.RenlaZa.Data
{
    public class TransacaoSeicon
    {
        private string numeroConsulta;
        private DateTime dataHora;

        public TransacaoSeicon()
        {
            // The format gives 17 digits, so three zeros are padded in front. dataHora is a second
            // clock read and can differ slightly from this value.
            numeroConsulta = DateTime.Now.ToString("yyyyMMddHHmmssfff").PadLeft(20, '0');
            dataHora = DateTime.Now;
        }

        public TiposTransacaoSeicon TipoTransacaoSeicon { get; set; }
        public string NumeroCartao { get; set; }
        public double Valor { get; set; }
        public int Parcelas { get; set; }
        public string Senha { get; set; }
        public Caixa Caixa { get; set; }
        public Funcionario Operador { get; set; }
        public Empresa Loja { get; set; }
        public string Observacao { get; set; }
        public long IdentificadorOperacao { get; set; }
        public string NumeroConsulta { get { return numeroConsulta; } }

        public string AutorizacaoVendaACancelar { get; set; }

        public string AutorizacaoOperacao { get; set; }
        public string Status { get; set; }
        public bool TransacaoAprovada { get; set; }
        public double Saldo { get; set; }
        public bool SolicitarSenha { get; set; }
        public string NumeroConsultaResposta { get; set; }
        public bool ErroConexao { get; set; }
        public bool ErroRequisicao { get; set; }
        public bool NumeroConsultaValidado { get; set; }
        public DateTime DataHora { get { return dataHora; } }
        public bool SucessoOperacao { get { return Status == "OK"; } }

        public override string ToString()
        {
            string tipoTransacao = "S2";
            if (TipoTransacaoSeicon == TiposTransacaoSeicon.ConsultaSaldo)
                tipoTransacao = "S1";
            else if (TipoTransacaoSeicon == TiposTransacaoSeicon.CancelamentoPagamento)
                tipoTransacao = "S3";

            StringBuilder sb = new StringBuilder();

            sb.Append(tipoTransacao); //TipoOperacao

            // The pad calls never cut, so a value longer than its width shifts every later field.
            // NumeroCartao, Senha, Caixa, Loja and Observacao must be non-null.
            sb.Append(NumeroCartao.PadLeft(20, '0')); //Numero do Cartao

            sb.Append("00"); //Esse Caixa fica fixo "00"

            // 15.5 formats as 15.50, the point becomes a comma, and zero padding gives
            // 000000015,50.
            sb.Append(Valor.ToString("0.00").Replace('.', ',').PadLeft(12, '0')); //Valor

            sb.Append(Parcelas.ToString("00")); //Parcelas

            sb.Append(Senha.PadRight(10)); //Senha cartao

            sb.Append(string.Format("PDV {0}", Caixa.NumeroPDV).PadRight(10)); //Numero PDV

            sb.Append((Operador != null && Operador.Nome != null ? Util.SubstringEx(Operador.Nome, 20) : string.Empty).PadRight(20)); //Nome operador

            sb.Append(Util.ObterApenasNumeros(Loja.CNPJ).PadRight(20)); //CNPJ -> identificador

            sb.Append(Observacao.PadRight(100)); //Observacao

            sb.Append(IdentificadorOperacao.ToString().PadLeft(10, '0')); //Identificador Operacao

            sb.Append(NumeroConsulta.PadLeft(20, '0')); //Numero Consulta

            // When there is no authorization to cancel, this field is ten zeros. With every field
            // at its width, the request is 238 characters long.
            sb.Append((AutorizacaoVendaACancelar ?? string.Empty).PadLeft(10, '0')); //Autorizacao Cancelamento (Apenas para o CancelamentoPagamento)

            return sb.ToString();
        }

        public TransacaoSeicon ExtrairDadosRespostaSeicon(string respostaTransacaoSeicon)
        {
            // The reply layout uses zero-based offsets: authorization at 2-21, status at 22-71,
            // balance at 134-145, password flag at 146 and the echoed query number at 234-253. A
            // reply shorter than 254 characters throws.
            AutorizacaoOperacao = respostaTransacaoSeicon.Substring(2, 20).Trim();

            // When Util.ObterApenasNumeros returns the code unchanged, the leading zeros are
            // stripped, so 0000012345 becomes 12345.
            if (Util.ObterApenasNumeros(AutorizacaoOperacao) == AutorizacaoOperacao)
                AutorizacaoOperacao = AutorizacaoOperacao.TrimStart(new char[] { '0' });

            Status = respostaTransacaoSeicon.Substring(22, 50).Trim();
            // double.Parse uses the current culture, so the decimal separator in this field must
            // match that culture.
            Saldo = double.Parse(respostaTransacaoSeicon.Substring(134, 12));
            SolicitarSenha = respostaTransacaoSeicon.Substring(146, 1) == "T" ? true : false;
            NumeroConsultaResposta = respostaTransacaoSeicon.Substring(234, 20).Trim();

            TransacaoAprovada = Status == "OK" ? true : false;
            // Trim removes only whitespace, so the reply must echo all 20 characters of
            // NumeroConsulta, leading zeros included.
            NumeroConsultaValidado = NumeroConsulta == NumeroConsultaResposta;
            return this;
        }

    }


}
