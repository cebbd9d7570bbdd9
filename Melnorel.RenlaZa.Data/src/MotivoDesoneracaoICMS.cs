/*
 * Holds an ICMS exemption reason's id and description, compared by reference.
 */
namespace Melnorel.RenlaZa.Data
{
    public class MotivoDesoneracaoICMS
    {
        public virtual int Id { get; set; }

        public virtual string Descricao { get; set; }
    }
}
