/*
 * Deferred and reduced CBS and IBS rates of a product or fuel in one UF, with its CST and tax classification. Rows come from the back office by replication
 * with their ids, and are looked up by Produto or Combustivel and UF.
 */
namespace Melnorel.RenlaZa.Data
{
    public class CBSIBSDiferido
    {
        public virtual int Id { get; set; }
        public virtual string UF { get; set; }
        public virtual string CST { get; set; }
        public virtual string ClassificacaoTributaria { get; set; }
        public virtual Produto Produto { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual double PerCBSDif { get; set; }
        public virtual double PerIBSEstadualDif { get; set; }
        public virtual double PerIBSMunicipalDif { get; set; }
        public virtual double PerCBSRed { get; set; }
        public virtual double PerIBSEstadualRed { get; set; }
        public virtual double PerIBSMunicipalRed { get; set; }
    }
}
