/*
 * Carries the reply to the campaign lookup: the NSU that the following operation and its
 * confirmation refer to.
 */
namespace Melnorel.RenlaZa.Data.Unico_Classes
{
    public class ConsultaCampanhaResponse
    {
        public string Nsu { get; set; }
    }
}
