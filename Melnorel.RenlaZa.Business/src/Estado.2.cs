/*
 * Holds a process-wide, in-memory list of Data.Estado entries, each with a numeric Codigo, a
 * two-letter Sigla and a Nome, and finds one by its Sigla. The list starts empty and is filled
 * inside a lock by the first lookup that finds it empty, when SetEstados appends a fixed set of 27
 * entries; later lookups only search it.
 */
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
namespace Melnorel.RenlaZa.Business
{
    public class Estado
    {
        /// <summary>
        /// Public and mutable, so entries added or removed elsewhere are seen by every lookup; it
        /// stays empty until SetEstados runs.
        /// </summary>
        public static List<Melnorel.RenlaZa.Data.Estado> Estados = new List<Melnorel.RenlaZa.Data.Estado>();

        /// <summary>
        /// Guards the fill-then-search in GetEstadoPorSigla so that two first lookups on different
        /// threads do not both append the entries.
        /// </summary>
        private static readonly object EstadosLock = new object();

        /// <summary>
        /// Appends without clearing the list first, so each call adds all 27 entries again;
        /// GetEstadoPorSigla calls it only when the list is empty.
        /// </summary>
        public static void SetEstados()
        {
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 11, Sigla = "RO", Nome = "Rondônia" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 12, Sigla = "AC", Nome = "Acre" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 13, Sigla = "AM", Nome = "Amazonas" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 14, Sigla = "RR", Nome = "Roraima" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 15, Sigla = "PA", Nome = "Pará" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 16, Sigla = "AP", Nome = "Amapá" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 17, Sigla = "TO", Nome = "Tocantins" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 21, Sigla = "MA", Nome = "Maranhão" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 22, Sigla = "PI", Nome = "Piauí" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 23, Sigla = "CE", Nome = "Ceará" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 24, Sigla = "RN", Nome = "Rio Grande do Norte" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 25, Sigla = "PB", Nome = "Paraíba" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 26, Sigla = "PE", Nome = "Pernambuco" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 27, Sigla = "AL", Nome = "Alagoas" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 28, Sigla = "SE", Nome = "Sergipe" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 29, Sigla = "BA", Nome = "Bahia" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 31, Sigla = "MG", Nome = "Minas Gerais" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 32, Sigla = "ES", Nome = "Espírito Santo" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 33, Sigla = "RJ", Nome = "Rio de Janeiro" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 35, Sigla = "SP", Nome = "São Paulo" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 41, Sigla = "PR", Nome = "Paraná" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 42, Sigla = "SC", Nome = "Santa Catarina" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 43, Sigla = "RS", Nome = "Rio Grande do Sul" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 50, Sigla = "MS", Nome = "Mato Grosso do Sul" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 51, Sigla = "MT", Nome = "Mato Grosso" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 52, Sigla = "GO", Nome = "Goiás" });
            Estados.Add(new Melnorel.RenlaZa.Data.Estado { Codigo = 53, Sigla = "DF", Nome = "Distrito Federal" });
        }

        public static Melnorel.RenlaZa.Data.Estado GetEstadoPorSigla(string Sigla)
        {
            lock (EstadosLock)
            {
                // The first lookup on an empty list populates it.
                if (Estados == null || Estados.Count == 0)
                {
                    SetEstados();
                }
                // Exact, case-sensitive match on Sigla: "SP" returns the entry with Codigo 35,
                // while "sp", an unknown sigla or null returns null.
                return Estados.FirstOrDefault(e => e.Sigla == Sigla);
            }
        }
    }
}
