/*
 * CBS and IBS rates (reforma tributária) of a product or fuel in one UF, with its CST and tax classification. Rows come from the back office by replication
 * with their ids, and are looked up by Produto or Combustivel and UF.
 */
namespace Melnorel.RenlaZa.Data
{
    public class CBSIBS
    {
        public virtual int Id { get; set; }
        public virtual string UF { get; set; }
        public virtual string CST { get; set; }
        public virtual string ClassificacaoTributaria { get; set; }
        public virtual Produto Produto { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual double PerCBS { get; set; }
        public virtual double PerIBSEstadual { get; set; }
        public virtual double PerIBSMunicipal { get; set; }
    }
}
