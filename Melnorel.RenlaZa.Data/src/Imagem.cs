/*
 * Holds an Id, description text and a byte array, compared by reference.
 */
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
	public class Imagem
	{
		public virtual int Id { get; set; }
		public virtual string Descricao { get; set; }
		public virtual byte[] Arquivo { get; set; }
    }
}
