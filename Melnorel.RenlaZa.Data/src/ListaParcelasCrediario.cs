namespace Melnorel.RenlaZa.Data
{
    using Iesi.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// Entidade <see cref="ListaParcelasCrediario"/>.
    /// </summary>
    public class ListaParcelasCrediario : BindingList<ParcelaCrediario>
    {
        #region Construtores

        /// <summary>
        /// Inicializa uma nova instância de <see cref="ListaParcelasCrediario"/>.
        /// </summary>
        public ListaParcelasCrediario()
            : base()
        {
        }

        #endregion
    }
}
