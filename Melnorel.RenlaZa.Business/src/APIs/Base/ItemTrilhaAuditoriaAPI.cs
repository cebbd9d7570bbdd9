/*
 * Groups the audit records of one API operation with an optional reference object, a free ordering
 * value and a description, for display or later use.
 */
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business.APIs.Base
{
    /// <summary>
    /// Item de auditoria de API.
    /// </summary>
    /// <typeparam name="TReferencia">Referência parametrizada para uso pelo programador.</typeparam>
    public class ItemTrilhaAuditoriaAPI<TReferencia> where TReferencia : class
    {
        /// <summary>
        /// Id da referência, caso tenha sido parametrizada.
        /// </summary>
        public int IdReferencia
        {
            // Read from the first record only: 0 when Trilhas is null or empty, or when that
            // record has no reference id.
            get
            {
                if(Trilhas == null) return 0;
                return Trilhas.FirstOrDefault()?.IdReferencia ?? 0;
            }
        }

        /// <summary>
        /// Trilha de auditoria de API.
        /// </summary>
        public IEnumerable<Data.ApiTrilhaAuditoria> Trilhas { get; set; }

        /// <summary>
        /// Referência de auditoria parametrizada para uso pelo programador.
        /// </summary>
        public TReferencia Referencia { get; set; }

        /// <summary>
        /// Valor de ordenaçã definativo no qual determina a ordem dos itens para exibição ou uso. O padrão é zero.
        /// O programador tem liberdade para atribuir um significado a este valor.
        /// </summary>
        public int ValorOrdenacao { get; set; }

        /// <summary>
        /// Descrição do item.
        /// </summary>
        public string Descricao { get; set; }
    }
}
