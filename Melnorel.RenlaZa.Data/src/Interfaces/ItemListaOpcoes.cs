/*
 * Holds one entry of an option list: an integer id, a short description, an optional detailed
 * description and a selection flag.
 */
namespace Melnorel.RenlaZa.Data.Interfaces
{
    public class ItemListaOpcoes
    {
        #region Construtores

        public ItemListaOpcoes(int Id, string Descricao)
        {
            this.Id = Id;
            this.Descricao = Descricao;
        }

        public ItemListaOpcoes(int Id, string Descricao, string DescricaoDetalhada)
        {
            this.Id = Id;
            this.Descricao = Descricao;
            this.DescricaoDetalhada = DescricaoDetalhada;
        }

        /// <summary>
        /// Chains to the two-argument constructor, so new ItemListaOpcoes(3, "A", true) leaves
        /// DescricaoDetalhada null. No constructor sets both the detail and the flag, so one of
        /// them must be set afterwards.
        /// </summary>
        public ItemListaOpcoes(int Id, string Descricao, bool Selecionado)
            : this(Id, Descricao)
        {
            this.Selecionado = Selecionado;
        }

        #endregion 

        public int Id { get; set; }
        public string Descricao { get; set; }
        public string DescricaoDetalhada { get; set; }
        public bool Selecionado { get; set; }
    }
}
