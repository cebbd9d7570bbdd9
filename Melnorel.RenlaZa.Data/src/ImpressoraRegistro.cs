/*
 * Keeps a printer serial number and name, and joins or splits them as "[serial][name]" text; all
 * three properties share the same two fields.
 */
using System;

namespace Melnorel.RenlaZa.Data
{
    public class ImpressoraRegistro
    {
        private string nomeImpressoraECF;
        private string numeroImpressoraECF;

        public string NumeroSerieECF
        {
            get { return numeroImpressoraECF; }
            set { numeroImpressoraECF = value; }
        }

        public string NomeImpressoraECF
        {
            get { return nomeImpressoraECF; }
            set { nomeImpressoraECF = value; }
        }

        public string StringImpressoraECF
        {
            get { return "[" + numeroImpressoraECF + "][" + nomeImpressoraECF + "]"; }
            set
            {
                try
                {
                    // For "[ABC][XY]", ']' is at index 4, so the start is 1 and the length 3,
                    // which gives "ABC"; Remove(0, 5) then leaves "[XY]", and the same step gives
                    // "XY".
                    numeroImpressoraECF = value.Substring(value.IndexOf('[') + 1, (value.IndexOf(']') - 1));
                    value = value.Remove(value.IndexOf('['), value.IndexOf(']') + 1);
                    nomeImpressoraECF = value.Substring(value.IndexOf('[') + 1, (value.IndexOf(']') - 1));
                }
                catch (Exception)
                {
                    // Any failure, including a null value or a missing bracket, sets both parts to
                    // "ERRO" instead of throwing.
                    numeroImpressoraECF = "ERRO";
                    nomeImpressoraECF = "ERRO";
                }
            }
        }
    }
}
