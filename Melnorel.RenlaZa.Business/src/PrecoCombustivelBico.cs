/*
 * Applies scheduled per-nozzle fuel prices for a business day and shift. Both public methods fetch
 * the schedule entries through RecuperarPrecosCombustivelBicos, which keeps only entries whose
 * price is current for that date and shift. ExistePrecoCombustivelBicoVigente only reports whether
 * any such entries exist. AtualizarTipoVendaBico copies each entry's sale type to its nozzle,
 * flushes, and then deletes the entries. All work runs on the shared Sistema.Sessao.
 */
using Melnorel.RenlaZa.Data;
using NHibernate.Criterion;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public class PrecoCombustivelBico
    {
        public static bool ExistePrecoCombustivelBicoVigente(System.DateTime dataMovimento, int turno)
        {
            var bicos = RecuperarPrecosCombustivelBicos(dataMovimento, turno);

            if (bicos is null || !bicos.Any()) return false;

            return bicos.Any(bico => bico.PrecoCombustivel is not null);
        }

        public static void AtualizarTipoVendaBico(System.DateTime dataMovimento, int turno)
        {
            var bicos = RecuperarPrecosCombustivelBicos(dataMovimento, turno);

            if (bicos is null || !bicos.Any()) return;

            foreach (var precoCombustivelBico in bicos)
            {
                // Reloads the nozzle by id from the session; an entry whose nozzle is not found is
                // skipped.
                Data.Bico bico = DAO.Query<Data.Bico>(Sistema.Sessao).FirstOrDefault((b) => b.Id == precoCombustivelBico.Bico.Id);
                if (bico is not null)
                {
                    bico.TipoVenda = precoCombustivelBico.TipoVenda;
                }
            }

            // Writes the sale-type changes before LimparPrecoCombustivelBico calls
            // DAO.LimparSessaoAcessoBancoDados and deletes the entries.
            Sistema.Sessao.Flush();
            LimparPrecoCombustivelBico(bicos);
        }

        private static IList<Data.PrecoCombustivelBico> RecuperarPrecosCombustivelBicos(System.DateTime dataMovimento, int turno)
        {
            // Compares only the date part, so a price stamped 14:30 on a day matches a
            // dataMovimento of midnight on that same day; the shift must match exactly.
            List<int> precosVigentes = Combustivel.RecuperarPrecoVigente().Where((preco) => preco.DataMovimento.Date == dataMovimento.Date
                                                                                            && preco.Turno == turno).Select((preco) => preco.Id).ToList();
            if (precosVigentes is null || !precosVigentes.Any()) return null;

            var bicos = DAO.Query<Data.PrecoCombustivelBico>(Sistema.Sessao)
                                      .Where((bico) => precosVigentes.Contains(bico.PrecoCombustivel.Id)).ToList();

            return bicos;

        }

        public static Data.PrecoCombustivel RecuperarPrecoCombustivelPorPfwinID(int pfwinId)
        {
            var criteria = Sistema.Sessao.CreateCriteria<Data.PrecoCombustivel>().Add(Restrictions.Eq("PFWinId", pfwinId));
            // Returns null when no row matches; if more than one row matches, NHibernate throws.
            return criteria.UniqueResult<Data.PrecoCombustivel>();
        }

        private static void LimparPrecoCombustivelBico(IList<Data.PrecoCombustivelBico> precosCombustivelBicos)
        {
            if (Sistema.Sessao is null) return;

            // Runs before the empty check, so it happens even when there is nothing to delete.
            DAO.LimparSessaoAcessoBancoDados();

            if (precosCombustivelBicos is null || !precosCombustivelBicos.Any()) return;

            foreach (Data.PrecoCombustivelBico bico in precosCombustivelBicos)
            {
                Sistema.Sessao.Delete(bico);
            }

            Sistema.Sessao.Flush();
        }
    }
}
