/*
 * Pairs a table name with a non-generic list holding records of any type.
 */
using System.Collections;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public class AgrupamentoReplicacoes
    {
        public string NomeTabela { get; set; }
        public IList Objetos { get; set; }
    }
}
