/*
 * Describes, for one UF, the lists of principal and contingency fiscal document types allowed, the
 * default document type, and whether printing the DANFE NFC-e is required.
 */
using System.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class DefinicaoDocumentosFiscaisPermitidosPorUF
    {
        public string UF {
            get;
            set;
        }

        /// <summary>
        /// Neither list is created here, so both stay null until a caller assigns them.
        /// </summary>
        public List<TiposDocumentoFiscal> DocumentosFiscaisPermitidos_Principal {
            get;
            set;
        }

        public List<TiposDocumentoFiscalContingencia> DocumentosFiscaisPermitidos_Contingencia {
            get;
            set;
        }

        public TiposDocumentoFiscal DocumentoFiscalPadrao {
            get;
            set;
        }

        public bool ImpressaoDanfeNFCeObrigatoria {
            get;
            set;
        }

    }
}
