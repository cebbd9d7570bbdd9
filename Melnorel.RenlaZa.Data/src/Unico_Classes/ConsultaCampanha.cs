/*
 * Carries a sale posted to the Unico loyalty service to look up the campaigns that apply to it.
 */
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.Unico_Classes
{
    public class ConsultaCampanha
    {
        public string DocumentoFidelidade { get; set; }
        public string CodigoLoja { get; set; }
        public string CodigoTerminal { get; set; }
        public DateTime DataHora { get; set; }
        public int QtdeTotal { get; set; }
        public double ValorBruto { get; set; }
        public double ValorDescontos { get; set; }
        public double ValorAcrescimos { get; set; }
        public double ValorLiquido { get; set; }
        public string TransacaoAssociada { get; set; }
        public List<ConsultaCampanhaItem> Itens { get; set; }
    }
}
