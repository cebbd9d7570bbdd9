using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
	/// <summary>
	/// Rows in the parent's base table with discriminator 1 load as Cliente; changing the value
	/// would leave existing rows unmatched.
	/// </summary>
	public class ClienteMap : SubclassMap<Cliente>
	{
		public ClienteMap()
		{
			this.DiscriminatorValue(1);
			//Não é possível mapear duas outras classes para a mesma tabela base. Retornará um erro informando que o campo de discriminação
			//Não possui um valor para cada classe. O campo de discriminação sempre terá o valor 1 para cliente.
		}
	}
}
