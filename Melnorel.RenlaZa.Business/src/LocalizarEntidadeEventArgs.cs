/*
 * Mutable property bag with no behavior of its own, grouping a lookup's entity type, text and key
 * with the person, covenant member or vehicle it yields, a validity flag, and flags for the
 * operation under way.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;
using System.Windows.Input;

namespace Melnorel.RenlaZa.Business
{
	public class LocalizarEntidadeEventArgs
	{
		public TiposEntidadePesquisada TipoEntidade { get; set; }
		public string Texto { get; set; }
		public Key Tecla { get; set; }
		public bool EntidadeInvalida { get; set; }
		public TiposRetornoLocalizarEntidade TipoRetorno { get; set; }
		public Data.Pessoa Pessoa { get; set; }
		public Data.Conveniado Conveniado { get; set; }
		public Data.Veiculo Veiculo { get; set; }
		public string CPF_CNPJ_Informado { get; set; }
		public TiposEntidadePesquisada TipoEntidadeValidacao { get; set; }
		public Data.Venda Venda { get; set; }
		public bool RealizandoTrocaClienteVenda { get; set; }
		public bool RealizandoTrocaFormasPagamento { get; set; }
		public bool RealizandoImpressaoPreVendaTEF { get; set; }
		public bool RealizandoConsultaClientePOSTEF { get; set; }
	}
}
