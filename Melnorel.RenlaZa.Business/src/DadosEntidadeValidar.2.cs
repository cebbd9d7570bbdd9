using System;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
	/// <summary>
	/// Dados usados na validação de uma entidade de item venda
	/// </summary>
	public class DadosEntidadeValidar
	{
		#region Propriedades
		/// <summary>
		/// Entidade que será alterada
		/// </summary>
		public object Entidade { get; set; }

		/// <summary>
		/// Tipo de entidade que será alterada
		/// </summary>
		public TiposEntidadeItemVenda TipoEntidade { get; set; }

		/// <summary>
		/// Lower-cased description of TipoEntidade, for use inside validation messages. Built again
		/// on each read, so it follows later changes to TipoEntidade.
		/// </summary>
		public string NomeTipoEntidade
		{
			get { return Util.GetDescription(TipoEntidade).ToLower(); }
		}

		/// <summary>
		/// Id de entidade que será alterada
		/// </summary>
		public int IdEntidade { get; set; }

        private Produto produto;

        /// <summary>
        /// Setting this directly does not update Entidade or TipoEntidade, so the two can disagree.
        /// </summary>
        public Produto Produto
        {
            get { return produto; }
            set { produto = value; }
        }

        private Servico servico;

        public Servico Servico
        {
            get { return servico; }
            set { servico = value; }
        }

        private Bico bico;

        public Bico Bico
        {
            get { return bico; }
            set { bico = value; }
        }

        private AbastecimentoPendente abastecimentoPendente;

        public AbastecimentoPendente AbastecimentoPendente
        {
            get { return abastecimentoPendente; }
            set { abastecimentoPendente = value; }
        }

        /// <summary>
        /// Nome do Item que será validado.
        /// </summary>
        public string Descricao { get; set; }

		/// <summary>
		/// Sigla da Unidade de Medida que será alterada
		/// </summary>
		public string SiglaUnidadeMedida { get; set; }

		/// <summary>
		/// Quantidade que será alterada nos itens
		/// </summary>
		public double Quantidade { get; set; }

        /// <summary>
        /// Stock location the quantity is taken from; stays null when either of the first two
        /// constructors is used.
        /// </summary>
        public EstoqueProdutoLocal EstoqueProdutoLocal { get; set; }
		#endregion

		#region Construtores
		/// <summary>
		/// Leaves every property at its default: null references, zero IdEntidade and Quantidade,
		/// and the default enum value for TipoEntidade.
		/// </summary>
		public DadosEntidadeValidar()
		{

		}

		/// <summary>
		/// Construtor
		/// </summary>
		/// <param name="entidade">Entidade que será alterada</param>
		/// <param name="tipoEntidade">Tipo da entidade que será alterada</param>
		/// <param name="idEntidade">Id da entidade que será alterada</param>
		/// <param name="descricao">Descricao do item que será alterado</param>
		/// <param name="siglaUnidadeMedida">Sigla da Unidade de Medida que será alterada</param>
		/// <param name="quantidade">Quantidade que será alterada nos itens</param>
		public DadosEntidadeValidar(object entidade, TiposEntidadeItemVenda tipoEntidade, int idEntidade,
			string descricao, string siglaUnidadeMedida, double quantidade)
		{
			Entidade = entidade;
			TipoEntidade = tipoEntidade;
			IdEntidade = idEntidade;
			Descricao = descricao;
			SiglaUnidadeMedida = siglaUnidadeMedida;
			Quantidade = quantidade;

			// Fills only the typed property that matches tipoEntidade; the other three stay null.
			// The cast uses "as", so an entidade of the wrong type gives null instead of an
			// exception, and an enum value not listed here sets none of them.
			switch (tipoEntidade)
			{
				case TiposEntidadeItemVenda.Produto:
					Produto = entidade as Produto;
					break;
				case TiposEntidadeItemVenda.Servico:
					Servico = entidade as Servico;
					break;
				case TiposEntidadeItemVenda.Bico:
					Bico = entidade as Bico;
					break;
				case TiposEntidadeItemVenda.AbastecimentoPendente:
					AbastecimentoPendente = entidade as AbastecimentoPendente;
					break;
			}
		}
		#endregion
        /// <summary>
        /// Runs the six-argument constructor first, so the typed property is already set before the
        /// stock location is assigned.
        /// </summary>
        public DadosEntidadeValidar(object entidade, TiposEntidadeItemVenda tipoEntidade, int idEntidade,
            string descricao, string siglaUnidadeMedida, double quantidade, EstoqueProdutoLocal estoqueProdutoLocal) : this(entidade, tipoEntidade, idEntidade, descricao, siglaUnidadeMedida, quantidade)
        {
            EstoqueProdutoLocal = estoqueProdutoLocal;
        }
    }
}
