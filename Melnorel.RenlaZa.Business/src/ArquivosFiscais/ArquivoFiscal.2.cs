namespace Melnorel.RenlaZa.Business.ArquivosFiscais
{
    using System.Collections.Generic;
    using Melnorel.RenlaZa.Data.Enum;

    using LinhaArquivo = LinhaArquivoFiscal;

    /// <summary>
    /// Classe responsável por gerar o arquivo fiscal
    /// </summary>
    public abstract class ArquivoFiscal
    {
        /// <summary>
        /// Gets
        /// </summary>
        public IList<LinhaArquivo> LinhasArquivo
        {
            // Returns the live list rather than a copy, so callers fill the file by adding lines
            // here. It is never null.
            get { return linhasArquivo; }
        }
        /// <summary>
        /// Gets or sets
        /// </summary>
        public string CaminhoArquivo { get; set; }

        #region Métodos

        /// <summary>
        /// Método que de acordo com o formato selecionado, chama o método específico que gera o arquivo no formato selecionado.
        /// </summary>
        /// <returns>Verdadeiro caso o arquivo tenha sido gerado com sucesso, falso caso ocorra algum erro durante
        /// o processo.</returns>
        public bool GerarArquivo(FormatoArquivoFiscal formatoArquivoFiscal, bool incluirAssinaturaEAD)
        {
            // Starts as false so an unsupported format reports failure rather than success.
            bool retorno = false;

            // Se o formato do arquivo fiscal é SPED
            if (formatoArquivoFiscal == FormatoArquivoFiscal.TextoDelimitadoEmPipe)
            {
                // Only the pipe-delimited (SPED) format writes a file, and the result comes
                // straight from the generator. Any other format value skips generation and the
                // method returns false.
                retorno = GeradorArquivoFiscal.GerarArquivoFormatoSPED(LinhasArquivo, CaminhoArquivo, incluirAssinaturaEAD);
            }

            return retorno;
        }
	
        #endregion
        
        #region Atributos
        /// <summary>
        /// Linhas com as informações para gerar o arquivo fiscal no formato escolhido.
        /// </summary>
        private IList<LinhaArquivo> linhasArquivo = new List<LinhaArquivo>();
        #endregion
    }
}
