/*
 * Holds an ECF printer's name and serial number. It also exposes both as one text of the form
 * "[serial][name]", which can be read or parsed back into the two fields.
 */
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class ImpressoraRegistro
    {
        private string nomeImpressoraECF;
        
        public string NomeImpressoraECF
        {
            get { return nomeImpressoraECF; }
            set { nomeImpressoraECF = value; }
        }

        private string numeroImpressoraECF;
        /// <summary>
        /// The value is stored in numeroImpressoraECF, the same field StringImpressoraECF reads and
        /// writes.
        /// </summary>
        public string NumeroSerieECF
        {
            get { return numeroImpressoraECF; }
            set { numeroImpressoraECF = value; }
        }

        public string StringImpressoraECF
        {
            get
            {
                return "[" + numeroImpressoraECF + "]" + "[" + nomeImpressoraECF + "]";
            }

            set
            {
                try
                {
                    // The parse expects the text to start with '['. For "[123][ABC]" the first ']'
                    // is at 4, so Substring(1, 3) gives "123". Remove(0, 5) then leaves "[ABC]",
                    // which gives "ABC".
                    numeroImpressoraECF = value.Substring( value.IndexOf( '[' ) + 1, value.IndexOf( ']' ) - 1 );
                    value = value.Remove( value.IndexOf( '[' ), value.IndexOf( ']' ) + 1 );
                    nomeImpressoraECF = value.Substring( value.IndexOf( '[' ) + 1, value.IndexOf( ']' ) - 1 );
                }
                catch( Exception )
                {
                    // A null value, or a missing ']' (which makes the length negative), throws and
                    // sets both fields to ERRO.
                    numeroImpressoraECF = "ERRO";
                    nomeImpressoraECF = "ERRO";
                }
            }
        }
    }
}
