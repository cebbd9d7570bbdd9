/*
 * Holds one selectable option: a numeric id, a short description, an optional long description and
 * a checked flag. The three constructors fill different subsets and leave the rest at their
 * defaults.
 */
using System;

namespace Melnorel.RenlaZa.Data.Interfaces
{
    #region INTERFACE [ ItemListaOpcoes ]

    /// <summary>
    /// Interface básica representando uma opção para usuários realizarem seleções
    /// </summary>
    public class ItemListaOpcoes
    {
        /// <summary>
        /// DescricaoDetalhada stays null and Selecionado stays false.
        /// </summary>
        public ItemListaOpcoes(int Id, String Descricao)
        {
            this.Id = Id;
            this.Descricao = Descricao;
        }

        /// <summary>
        /// This overload leaves Selecionado false.
        /// </summary>
        public ItemListaOpcoes(int Id, String Descricao, String DescricaoDetalhada)
        {
            this.Id = Id;
            this.Descricao = Descricao;
            this.DescricaoDetalhada = DescricaoDetalhada;
        }

        /// <summary>
        /// Se TRUE , o campo/item estará marcado
        /// </summary>
        public bool Selecionado { get; set; }

        /// <summary>
        /// Chains to the two-argument constructor first, so Id and Descricao are set before
        /// Selecionado, and DescricaoDetalhada stays null.
        /// </summary>
        public ItemListaOpcoes(int Id, String Descricao, bool Selecionado) :
            this(Id, Descricao)
        {
            this.Selecionado = Selecionado;
        }

        /// <summary>
        /// Identificador único representando a opção, caso exista algum
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Descrição resumida da opção
        /// </summary>
        public String Descricao { get; set; }
        /// <summary>
        /// Descrição detalhada de uma opção que por ventura precise de mais detalhes para ser melhor compreendida
        /// </summary>
        public String DescricaoDetalhada { get; set; }
    }
    #endregion
}
