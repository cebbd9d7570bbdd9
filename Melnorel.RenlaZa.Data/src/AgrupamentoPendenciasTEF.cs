/*
 * Groups the pending TEF items of one originating operation, found by type and id, together with
 * that operation's payments and one Confirmar flag for the whole group. Pendencias starts empty;
 * PagamentosOperacao and CancelNumberExt stay null until they are set.
 */
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class AgrupamentoPendenciasTEF
    {
        public TiposOperacaoOrigemPendenciaTEF TipoOperacaoOrigem { get; set; }
        public int IdOperacaoOrigem { get; set; }
        public Iesi.Collections.Generic.ISet<Pagamento> PagamentosOperacao { get; set; }
        public List<PendenciaTEF> Pendencias { get; set; }

        public bool Confirmar { get; set; }
        public List<string> CancelNumberExt { get; set; }  // String com 20 caracteres. Se usado deve ser continuo e sequencial

        public AgrupamentoPendenciasTEF()
        {
            Pendencias = new List<PendenciaTEF>();
        }
    }
}
