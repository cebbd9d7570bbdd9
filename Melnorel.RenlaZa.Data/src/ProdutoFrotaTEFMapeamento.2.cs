using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    ///<summary>
    ///POCO para controle de mapeamento dos códigos TEF de produto Frota
    ///</summary>
    public class ProdutoFrotaTEFMapeamento
    {
        ///<summary>
        ///Identificação
        ///</summary>
        public virtual int Id { get; set; }

        ///<summary>
        ///Código produto frota TEF equivalente a este mapeamento 
        ///</summary>
        public virtual ProdutoFrotaTEF ProdutoFrotaTEF { get; set; }

        ///<summary>
        ///Código ANP relativo equivalente a este mapeamento 
        ///</summary>
        public virtual long CodigoANP { get; set; }

        ///<summary>
        ///Grupo/nível 1 do produto ou serviço local equivalente a este mapeamento
        ///</summary>
        public virtual ProdutoNivel1 ProdutoNivel1 { get; set; }

        ///<summary>
        ///Grupo/serviço local equivalente a este mapeamento
        ///</summary>
        public virtual Servico Servico { get; set; }
    }
}
