/*
 * Describes one sale line for the loyalty operation, used for both sold and returned items of
 * ProcessaOperacao. Quantities, prices and discounts are stored as given, and none is derived from
 * another here.
 */
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.Unico_Classes
{
    public class ProcessaOperacaoItem
    {
        public string Item { get; set; }
        public string CodigoVendedor { get; set; }
        public string Ncm { get; set; }
        public string CodigoProduto { get; set; }
        public string CodigoSku { get; set; }
        public string EanSku { get; set; }
        public double Qtde { get; set; }
        public double PrecoUnitario { get; set; }
        public double Desconto { get; set; }
        public double ValorLiquido { get; set; }
        public double ValorDescontoUnico { get; set; }
        /// <summary>
        /// The three flags are separate bools, so one line can carry more than one of them;
        /// QtdeEcommerce and QtdeServico hold quantities apart from Qtde.
        /// </summary>
        public bool ItemEcommerce { get; set; }
        public bool ItemServico { get; set; }
        public bool ItemPresente { get; set; }

        public double QtdeEcommerce { get; set; }
        public double QtdeServico { get; set; }
        public double PercentualRepresentacao { get; set; }
        public double ValorEfetivo { get; set; }
        /// <summary>
        /// Each item has its own copy of the status block, independent of the one on the operation
        /// header.
        /// </summary>
        public bool Result { get; set; }
        public string Message { get; set; }
        public bool Offline { get; set; }
        public Dictionary<int, string> MessagesValidation { get; set; }
    }
}
