/*
 * Holds one table name together with an untyped list of objects.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public class AgrupamentoReplicacoes
    {
        public String NomeTabela { get; set; }

        /// <summary>
        /// Non-generic list, so element types go unchecked at compile time.
        /// </summary>
        public IList Objetos { get; set; }
    }
}
