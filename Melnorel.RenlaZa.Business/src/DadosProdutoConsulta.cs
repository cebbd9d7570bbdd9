/*
 * Carries a product's lookup data and derives from it the per-item strings a fiscal printer needs:
 * the unit abbreviation, the tax-situation code and two single-letter flags. The derived
 * properties read only the stored fields, except IAT, which reads a generic profile setting every
 * time it is accessed.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public class DadosProdutoConsulta
    {
        public int Id { get; set; }
        public string Descricao { get; set; }
        public string DescricaoAbreviada { get; set; }
        public double EstoqueAtualColunaGrid { get; set; }
        public int? UnidadeVenda { get; set; }
        public int CT { get; set; }
        public double? PercentualICMS { get; set; }
        public double? PercentualReducaoICMS { get; set; }
        public int QuantidadeComponentes { get; set; }
        public virtual string CodigoNCM { get; set; }
        public virtual string CodigoCEST { get; set; }
        public virtual string DescricaoTipoProdutoNivel1 { get; set; }
        public virtual double? PrecoVendaVista { get; set; }
        public virtual double? PrecoVendaPrazo { get; set; }
    
        public virtual string SiglaUnidadeMedida
        {
            // A missing sale unit is passed to the converter as -1.
            get { return ConversorSiglaUnidadeMedida.ObterSigla(UnidadeVenda.GetValueOrDefault(-1)); }
        }
        
        public virtual string CodigoSituacaoTributaria
        {
            get
            {
                string retorno = "II";

                // Any positive ICMS reduction takes precedence over CT and gives NN. Otherwise CT
                // 1, 2 and 4 choose the code, and every other CT keeps II.
                if (PercentualReducaoICMS.GetValueOrDefault() > 0)
                    retorno = "NN";
                else
                {
                    switch (CT) {
                        case 1:
                            // The rate is formatted with two integer and two decimal digits in the
                            // current culture, so 7 gives T07.00, or T07,00 where the culture uses
                            // a comma as the decimal separator.
                            retorno = "T" + PercentualICMS.GetValueOrDefault().ToString("00.00");
                            break;
                        case 2: retorno = "FF";
                            break;
                        case 4: retorno = "NN";
                            break;
                    }
                }
                return retorno;
            }
        }

        public virtual string IPPT
        {
            get
            {
                // A product with at least one component gives P, and any other product gives T.
                return this.QuantidadeComponentes > 0 ? "P" : "T";
            }
        }

        public virtual string IAT
        {
            get
            {
                string retorno = "T";
                try {
                    // A profile value of 0 gives A and any other value gives T. An exception while
                    // reading the profile is swallowed, so the result stays T.
                    retorno = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FormatarCorrigirArredondamentoValores) == "0" ? "A" : "T";
                }
                catch (Exception e) { }
                return retorno;
            }
        }
    }
}
