/*
 * Subclasses fill LinhasArquivo and set CaminhoArquivo, then call GerarArquivo, which passes both
 * to GeradorArquivoFiscal for the chosen layout and returns its result.
 */
using Melnorel.RenlaZa.Data.Enum;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business.ArquivosFiscais
{
    public abstract class ArquivoFiscal
    {
        private IList<LinhaArquivoFiscal> linhasArquivo = new List<LinhaArquivoFiscal>();
        /// <summary>
        /// The list is created once and has no setter, so callers add lines but can't replace it.
        /// </summary>
        public IList<LinhaArquivoFiscal> LinhasArquivo => linhasArquivo;

        public string CaminhoArquivo { get; set; }

        public bool GerarArquivo(FormatoArquivoFiscal formatoArquivoFiscal, bool incluirAssinaturaEAD)
        {
            var gerado = false;
            switch (formatoArquivoFiscal)
            {
                case FormatoArquivoFiscal.Default:
                    {
                        gerado = GeradorArquivoFiscal.GerarArquivoFormatoSPED(LinhasArquivo, CaminhoArquivo, incluirAssinaturaEAD);
                        break;
                    }
            }
            // Any format other than Default matches no case and returns false.
            return gerado;
        }
    }
}
