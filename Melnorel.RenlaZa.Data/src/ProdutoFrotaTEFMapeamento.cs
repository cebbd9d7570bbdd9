/*
 * Maps a fleet-card product to an ANP code and to ProdutoNivel1 and Servico entities, and with no
 * Equals override it compares by reference.
 */
namespace Melnorel.RenlaZa.Data
{
    using Melnorel.RenlaZa.Data;

    public class ProdutoFrotaTEFMapeamento
    {
        #region Propriedades
        public virtual int Id { get; set; }

        public virtual ProdutoFrotaTEF ProdutoFrotaTEF { get; set; }

        public virtual long CodigoANP { get; set; }

        public virtual ProdutoNivel1 ProdutoNivel1 { get; set; }

        public virtual Servico Servico { get; set; }
        #endregion
    }
}
