using Iesi.Collections.Generic;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class AgrupamentoPendenciasTEF
    {
        public AgrupamentoPendenciasTEF()
        {
            // Starts empty so pendencies can be appended at once.
            Pendencias = new List<PendenciaTEF>();
        }

        public TiposOperacaoOrigemPendenciaTEF TipoOperacaoOrigem { get; set; }
        public int IdOperacaoOrigem { get; set; }
        /// <summary>
        /// Payments of the source operation, kept so the payments that were pending can be checked
        /// against the grouped pendencies.
        /// </summary>
        public Iesi.Collections.Generic.ISet<Data.Pagamento> PagamentosOperacao { get; set; }

        public List<PendenciaTEF> Pendencias { get; set; }

        /// <summary>
        /// Indica confirmação ou cancelamento da pendência. Caso cancelamento localmente, tem que selecionar a parcela que foi cancelada.
        /// </summary>
        public bool Confirmar { get; set; }
    }
}
