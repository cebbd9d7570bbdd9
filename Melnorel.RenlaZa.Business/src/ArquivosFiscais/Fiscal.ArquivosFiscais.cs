/*
 * Turns a list of lines, each a list of typed fields, into bar-delimited text and writes it to a
 * file. Each field is formatted by its type: text has its accents removed and is right-padded,
 * numbers are left-padded with zeros by default, and dates and times use fixed digit formats.
 * Every field is preceded by a bar and each line ends with one, so a line with fields A and B
 * becomes "|A|B|". After writing, an optional signature step runs on the finished file. Any
 * exception is shown to the user and makes the call return false.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.IO;

namespace Melnorel.RenlaZa.Business.ArquivosFiscais
{
	internal class ValoresICMS
	{
		public double ValorContabil { get; set; }

		public double ValorBaseCalculoICMS { get; set; }

		public double ValorICMS { get; set; }

		public double ValorICMSST { get; set; }

		public double ValorIsentoNaoTributadoICMS { get; set; }
	}

	/// <summary>
	/// Each constructor sets at most one of the two padding options, so the other keeps its default
	/// of false or null.
	/// </summary>
	public class CampoArquivoFiscal
	{
		public TiposCampoArquivoFiscal Tipo { get; set; }

		public object Valor { get; set; }

		/// <summary>
		/// Número de caracteres ocupado pelo valor no arquivo.
		/// </summary>
		public int Tamanho { get; set; }

		/// <summary>
		/// Suprimir os espaços em branco, ou seja, preencher com o caracter informado em CaracterComplementoConteudoCampo.
		/// </summary>
		public bool SuprimirEspacosEmBranco { get; set; }

		/// <summary>
		/// Caracter a ser adicionado caso o tamanho do conteúdo do campo seja menor que o tamanho do campo.
		/// </summary>
		public char? CaracterComplementoConteudoCampo { get; set; }

		/// <summary>
		/// Inicializa uma nova instância da classe informando o tipo do campo, número de caracteres ocupado e o valor.
		/// </summary>
		public CampoArquivoFiscal(TiposCampoArquivoFiscal tipo, int tamanho, object valor)
		{
			Tipo = tipo;
			Tamanho = tamanho;
			Valor = valor;
		}

		/// <summary>
		/// Inicializa uma nova instância da classe informando o tipo do campo, número de caracteres ocupado, o valor e a informação de regra para supressão dos espaços em branco.
		/// </summary>
		public CampoArquivoFiscal(TiposCampoArquivoFiscal tipo, int tamanho, object valor, bool suprimirEspacosEmBranco)
		{
			Tipo = tipo;
			Tamanho = tamanho;
			Valor = valor;
			SuprimirEspacosEmBranco = suprimirEspacosEmBranco;
		}

		/// <summary>
		/// Inicializa uma nova instância da classe informando o tipo do campo, número de caracteres ocupado, o valor e qual caracter será utilizado para complemento do valor caso o tamanho do campo seja menor que o tamanho definido pelo layout.
		/// </summary>
		public CampoArquivoFiscal(TiposCampoArquivoFiscal tipo, int tamanho, object valor, char? caracterComplementoConteudoCampo)
		{
			Tipo = tipo;
			Tamanho = tamanho;
			Valor = valor;
			CaracterComplementoConteudoCampo = caracterComplementoConteudoCampo;
		}
	}

	public static class GeradorArquivoFiscal
    {
        /// <summary>
        /// Returns true only when writing, and signing if requested, raise no exception and the
        /// file exists afterwards.
        /// </summary>
        public static bool GerarArquivoFormatoSPED(IList<LinhaArquivoFiscal> linhasArquivo, string caminhoArquivo, bool incluirAssinaturaEAD)
        {
            List<string> linhas = new List<string>();

            foreach(LinhaArquivoFiscal linha in linhasArquivo)
            {
                string sLinha = string.Empty;

                foreach (CampoArquivoFiscal campo in linha)
                {
                    string sCampo = string.Empty;

                    switch (campo.Tipo)
                    {
                        case TiposCampoArquivoFiscal.Alfanumerico:
                        // Any type value not listed below falls into this text branch.
                        default:
                            // A null value becomes empty, so with padding it yields Tamanho fill
                            // characters; for example, Tamanho 3 gives three spaces.
                            string sValor = campo.Valor != null ? campo.Valor.ToString() : string.Empty;

                            // With suppression on, no padding is added, so the field can be
                            // shorter than Tamanho; for example, "AB" with Tamanho 5 stays "AB".
                            if (campo.SuprimirEspacosEmBranco)
                                sCampo = Util.SubstringEx(Util.RemoverAcentos(sValor), campo.Tamanho);
                            else
                                sCampo = Util.SubstringEx(Util.RemoverAcentos(sValor), campo.Tamanho).PadRight(campo.Tamanho, campo.CaracterComplementoConteudoCampo ?? ' ');

                            break;

                        case TiposCampoArquivoFiscal.Data:
                            // A null or non-DateTime value falls back to today. Tamanho is
                            // ignored, and the output is always eight digits: day, month and
                            // four-digit year.
                            DateTime data = campo.Valor as DateTime? ?? DateTime.Today;
                            sCampo = data.Date.ToString("ddMMyyyy");
                            break;

                        case TiposCampoArquivoFiscal.Hora:
                            // A null or non-DateTime value falls back to the current time. HH is
                            // the 24-hour clock, so 14:05:09 becomes "140509".
                            DateTime hora = campo.Valor as DateTime? ?? DateTime.Now;
                            sCampo = hora.ToString("HHmmss");
                            break;

                        case TiposCampoArquivoFiscal.Numerico:
                            // Numbers keep their accents, and ToString uses the current culture,
                            // so a double carries that culture's decimal separator.
                            string sValor2 = campo.Valor != null ? campo.Valor.ToString() : string.Empty;

                            if (campo.SuprimirEspacosEmBranco)
                                sCampo = Util.SubstringEx(sValor2, campo.Tamanho);
                            else
                                sCampo = Util.SubstringEx(sValor2, campo.Tamanho).PadLeft(campo.Tamanho, campo.CaracterComplementoConteudoCampo ?? '0');
                            break;
                    }

                    sLinha += "|" + sCampo;
                }

                // The closing bar means a line with no fields is written as "|".
                sLinha += "|";

                linhas.Add(sLinha);
            }

            try
            {
                // Overwrites any existing file and writes UTF-8 without a byte order mark, ending
                // every line with a newline.
                File.WriteAllLines(caminhoArquivo, linhas);

                // The signature step runs only after the full content is on disk, because it works
                // on the file path.
                if(incluirAssinaturaEAD)
                    Fiscal.IncluirAssinaturaDigitalEAD(caminhoArquivo);
            }
            catch (Exception ex)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gerar o arquivo.\r\n\r\nDetalhes: " + Util.GetExceptionDetails(ex), TiposMensagem.Erro);
                return false;
            }

            return File.Exists(caminhoArquivo);
        }
    }

	/// <summary>
	/// Representa uma linha do arquivo fiscal.
	/// </summary>
	public class LinhaArquivoFiscal : List<CampoArquivoFiscal>
	{
		/// <summary>
		/// Inicializa uma nova instância.
		/// </summary>
		public LinhaArquivoFiscal()
		{
		}
	}

	/// <summary>
	/// Classe para auxílio no totalizador total do arquivo fiscal.
	/// </summary>
	public class TotalizadorRegistro
	{
		/// <summary>
		/// Descrição do totalizador.
		/// </summary>
		public string DescricaoTotalizador { get; set; }

		/// <summary>
		/// Quantidade de linhas do totalizador.
		/// </summary>
		public int QuantidadeLinhas { get; set; }
	}
}
