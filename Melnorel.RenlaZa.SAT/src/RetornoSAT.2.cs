/*
 * Holds the parsed fields of a SAT response as settable properties, which callers fill in and read
 * back. The one computed member, OperacaoSAT, recomputes from CodigoRetorno on every read by
 * mapping the numeric code to an operation category through fixed thousand-wide ranges. Nothing is
 * cached, so changing CodigoRetorno changes the category immediately.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.SAT
{
	public class RetornoSAT
	{
		public bool IsValido { get; set; }

		public bool ValidarRetorno { get; set; }

		public bool SucessoOperacao { get; set; }

		/// <summary>
		/// Ranges are checked in ascending order, and each is inclusive at both ends. For example,
		/// 7001 falls in 7000–7999 and yields Venda, while 9999 yields Cancelamento.
		/// </summary>
		public OperacaoSAT OperacaoSAT
		{
			get
			{
				// The code is held as a string and converted on each read by Util.ToInt32.
				var codigoRetorno = Util.ToInt32(CodigoRetorno);

				if (codigoRetorno >= 6000 && codigoRetorno <= 6999)
				{
					return Data.Enum.OperacaoSAT.Ajuste;
				}
				else if (codigoRetorno >= 7000 & codigoRetorno <= 7999)
				{
					return Data.Enum.OperacaoSAT.Venda;
				}
				else if (codigoRetorno >= 9000 && codigoRetorno <= 9999)
				{
					return Data.Enum.OperacaoSAT.Cancelamento;
				}
				else if (codigoRetorno >= 10000 && codigoRetorno <= 10999)
				{
					return Data.Enum.OperacaoSAT.ConsultaSAT;
				}
				else if (codigoRetorno >= 11000 && codigoRetorno <= 11999)
				{
					return Data.Enum.OperacaoSAT.ComunicacaoCertificadoSAT;
				}
				else if (codigoRetorno >= 13000 && codigoRetorno <= 13999)
				{
					return Data.Enum.OperacaoSAT.AberturaGavetaElgin;
				}

				// Codes outside every listed range fall through to Nenhum, including 8000–8999,
				// 12000–12999 and anything below 6000 or above 13999.
				return Data.Enum.OperacaoSAT.Nenhum;
			}
		}

		public string NumeroSessao { get; set; }

		/// <summary>
		/// This is the only input to OperacaoSAT.
		/// </summary>
		public string CodigoRetorno { get; set; }

		public string DescricaoRetorno { get; set; }

		public string CodigoMensagemSEFAZ { get; set; }

		public string MensagemSEFAZ { get; set; }

		public string ArquivoCFeSAT { get; set; }

		public string CaminhoBackupArquivoCFeSAT { get; set; }

		public string CodigoErroAlertaVendaCancelamento { get; set; }

		/// <summary>
		/// DateTime properties hold DateTime.MinValue until they are assigned.
		/// </summary>
		public DateTime DataHoraEmissao { get; set; }

		public string ChaveAcessoCFe { get; set; }

		public double ValorTotalCFe { get; set; }

		public string CPF_CNPJ { get; set; }

		public string AssinaturaQRCode { get; set; }

		public string NumeroSerieSAT { get; set; }

		public string VersaoSoftwareBasico { get; set; }

		public DateTime DataHoraUltimaComunicacaoSEFAZ { get; set; }

		public DateTime DataHoraAtual { get; set; }

		public double VersaoLeiauteCFe { get; set; }

		public DateTime DataHoraUltimoEnvioCupomSEFAZ { get; set; }

		/// <summary>
		/// This is a reference-type property with no initializer, so it stays null until it is set.
		/// </summary>
		public IList<RetornoIntegradorFiscal> ListaRespostaFiscalMFE { get; set; }
	}
}
