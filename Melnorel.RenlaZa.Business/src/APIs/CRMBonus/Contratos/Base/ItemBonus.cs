/*
 * Item under another type name, used by CampanhasBonus; it adds no fields.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base
{
	public class ItemBonus : Item
	{
		public ItemBonus() : base()
		{

		}
	}
}
