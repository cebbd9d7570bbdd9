/*
 * Keeps a shared in-memory list of Brazilian states and finds one by its two-letter abbreviation.
 * The list is filled on the first lookup that finds it empty, and every later lookup searches that
 * same static list.
 */
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
    public class Estado
    {
        /// <summary>
        /// Public, static and not readonly, so it is shared by all callers and can be altered from
        /// outside; the lookup below refills it only when it is null or empty.
        /// </summary>
        public static List<Data.Estado> Estados = new List<Data.Estado>();
        private static readonly object EstadosLock = new object();
        /// <summary>
        /// Appends the 26 states and the Distrito Federal without clearing first, so a second
        /// direct call would hold every abbreviation twice; the lookup would still return the first
        /// match.
        /// </summary>
        public static void SetEstados()
        {
            Estados.Add(new Data.Estado { Codigo = 11, Sigla = "RO", Nome = "Rondônia" });
            Estados.Add(new Data.Estado { Codigo = 12, Sigla = "AC", Nome = "Acre" });
            Estados.Add(new Data.Estado { Codigo = 13, Sigla = "AM", Nome = "Amazonas" });
            Estados.Add(new Data.Estado { Codigo = 14, Sigla = "RR", Nome = "Roraima" });
            Estados.Add(new Data.Estado { Codigo = 15, Sigla = "PA", Nome = "Pará" });
            Estados.Add(new Data.Estado { Codigo = 16, Sigla = "AP", Nome = "Amapá" });
            Estados.Add(new Data.Estado { Codigo = 17, Sigla = "TO", Nome = "Tocantis" });
            Estados.Add(new Data.Estado { Codigo = 21, Sigla = "MA", Nome = "Maranhão" });
            Estados.Add(new Data.Estado { Codigo = 22, Sigla = "PI", Nome = "Piauí" });
            Estados.Add(new Data.Estado { Codigo = 23, Sigla = "CE", Nome = "Ceará" });
            Estados.Add(new Data.Estado { Codigo = 24, Sigla = "RN", Nome = "Rio Grande do Norte" });
            Estados.Add(new Data.Estado { Codigo = 25, Sigla = "PB", Nome = "Paraíba" });
            Estados.Add(new Data.Estado { Codigo = 26, Sigla = "PE", Nome = "Pernambuco" });
            Estados.Add(new Data.Estado { Codigo = 27, Sigla = "AL", Nome = "Alagoas" });
            Estados.Add(new Data.Estado { Codigo = 28, Sigla = "SE", Nome = "Sergipe" });
            Estados.Add(new Data.Estado { Codigo = 29, Sigla = "BA", Nome = "Bahia" });
            Estados.Add(new Data.Estado { Codigo = 31, Sigla = "MG", Nome = "Minas Gerais" });
            Estados.Add(new Data.Estado { Codigo = 32, Sigla = "ES", Nome = "Espírito Santo" });
            Estados.Add(new Data.Estado { Codigo = 33, Sigla = "RJ", Nome = "Rio de Janeiro" });
            Estados.Add(new Data.Estado { Codigo = 35, Sigla = "SP", Nome = "São Paulo" });
            Estados.Add(new Data.Estado { Codigo = 41, Sigla = "PR", Nome = "Paraná" });
            Estados.Add(new Data.Estado { Codigo = 42, Sigla = "SC", Nome = "Santa Catarina" });
            Estados.Add(new Data.Estado { Codigo = 43, Sigla = "RS", Nome = "Rio Grande do Sul" });
            Estados.Add(new Data.Estado { Codigo = 50, Sigla = "MS", Nome = "Mato Grosso do Sul" });
            Estados.Add(new Data.Estado { Codigo = 51, Sigla = "MT", Nome = "Mato Grosso" });
            Estados.Add(new Data.Estado { Codigo = 52, Sigla = "GO", Nome = "Goiás" });
            Estados.Add(new Data.Estado { Codigo = 53, Sigla = "DF", Nome = "Distrito Federal" });

        }
        public static Data.Estado GetEstadoPorSigla(string Sigla)
        {
            // Fills the list only on the first lookup, so later calls skip straight to the search.
            // Filling and searching share one lock, so concurrent first lookups fill it once.
            lock (EstadosLock)
            {
                if (Estados == null || Estados.Count == 0) SetEstados();

                // Matching is exact and case-sensitive: "SP" returns Codigo 35, São Paulo, while "sp",
                // " SP" or an unknown abbreviation returns null, which callers must handle.
                var result = Estados.FirstOrDefault(e => e.Sigla == Sigla);

                return result;
            }

        }
    }
}
