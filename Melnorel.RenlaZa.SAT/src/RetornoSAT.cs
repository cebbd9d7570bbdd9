/*
 * Carries one parsed device response as plain settable properties: session and return data, SEFAZ
 * message code and text, the CF-e file and its backup path, emission data, device status data and
 * a list of RetornoIntegradorFiscal entries. Only OperacaoSAT is computed. It reads CodigoRetorno
 * on every get and maps the thousands range of that code to the operation that produced it, so its
 * value changes whenever CodigoRetorno is set.
 */
namespace Melnorel.RenlaZa.SAT
{
	using Melnorel.RenlaZa.Data.Enum;
	using Melnorel.RenlaZa.Data;
	using System;
	using System.Collections.Generic;

	public class RetornoSAT
	{
		public Boolean IsValido { get; set; }
		public Boolean ValidarRetorno { get; set; }
		public Boolean SucessoOperacao { get; set; }	

		public OperacaoSAT OperacaoSAT
		{
			get
			{
				// The textual code is converted with Util.ToInt32 before the range checks. For
				// example, "7004" falls in 7000 to 7999 and yields CancelarUltimaVenda.
				int codigo = Util.ToInt32(this.CodigoRetorno);

				if (codigo >= 6000 && codigo <= 6999)
					return OperacaoSAT.EnviarDadosVenda;
				else if (codigo >= 7000 & codigo <= 7999)
					return OperacaoSAT.CancelarUltimaVenda;
				else if (codigo >= 9000 && codigo <= 9999)
					return OperacaoSAT.TesteFimAFim;
				else if (codigo >= 10000 && codigo <= 10999)
					return OperacaoSAT.ConsultarStatusOperacional;
				else if (codigo >= 11000 && codigo <= 11999)
					return OperacaoSAT.ConsultarNumeroSessao;
				else if (codigo >= 13000 && codigo <= 13999)
					return OperacaoSAT.AssociarAssinatura;
				else if (codigo >= 14000 && codigo <= 14999)
					return OperacaoSAT.AtualizarSoftwareSAT;
			
				// Codes outside every listed range, such as 8500 or 12000, end here with
				// OperacaoSAT.Nenhuma.
				return OperacaoSAT.Nenhuma;
			}
		}

		public String NumeroSessao { get; set; }
		public String CodigoRetorno { get; set; }
		public String DescricaoRetorno { get; set; }
		public String CodigoMensagemSEFAZ { get; set; }
		public String MensagemSEFAZ { get; set; }
		public String ArquivoCFeSAT { get; set; }
		public String CaminhoBackupArquivoCFeSAT { get; set; }

		public String CodigoErroAlerta { get; set; }
		public DateTime DataHoraEmissao { get; set; }
		public String ChaveAcessoCFe { get; set; }
		public double ValorTotalCFe { get; set; }
		public String CPF_CNPJ { get; set; }
		public String AssinaturaQRCode { get; set; }

		public String NumeroSerieSAT { get; set; }
		public String VersaoSoftwareBasico { get; set; }
		public DateTime DataHoraUltimaComunicacaoSEFAZ { get; set; }
		public DateTime DataHoraAtual { get; set; }
		public double VersaoLeiauteCFe { get; set; }
		public DateTime DataHoraUltimoEnvioCupomSEFAZ { get; set; }
		public IList<RetornoIntegradorFiscal> ListaRespostaFiscalMFE { get; set; }
    }
}
