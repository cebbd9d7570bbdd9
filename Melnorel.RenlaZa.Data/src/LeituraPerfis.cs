/*
 * Caches configuration values in static, per-connection dictionaries, so later reads need no
 * database access. CarregarPerfis must run first. It turns generic, per-fuel and per-nozzle
 * profile entities into flat read records, clamps and normalises each value, and replaces all the
 * lists for one connection. The Ler methods then look values up by profile id and fall back from a
 * specific fuel or nozzle to that profile's default record with id 0. Every public method passes
 * its connection id through definirIdConexaoBancoDados, so while replication runs, all reads and
 * writes go to the replicating connection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data
{
    public class LeituraPerfis
    {
        /// <summary>
        /// Set to true at the end of every CarregarPerfis call and never reset here; it does not
        /// say which connection was loaded.
        /// </summary>
        public static bool PerfisCarregados
        {
            get;
            set;
        }

        /// <summary>
        /// Keyed by connection id, with 0 used by the overloads that take none; each list holds one
        /// record per generic profile, built from that profile's first value.
        /// </summary>
        private static Dictionary<int, List<LeituraPerfilGenerico>> perfisGenericosPorIDConexaoBancoDados = null;
        /// <summary>
        /// For each profile, holds a default record with IdCombustivel 0, followed by one record
        /// for each fuel that has its own value.
        /// </summary>
        private static Dictionary<int, List<LeituraPerfilCombustivel>> perfisCombustiveisPorIDConexaoBancoDados = null;
        /// <summary>
        /// Same layout as the fuel lists, with IdBico 0 marking each profile's default record.
        /// </summary>
        private static Dictionary<int, List<LeituraPerfilBico>> perfisBicosPorIDConexaoBancoDados = null;

        /// <summary>
        /// Loads into connection 0, or into the replicating connection while replication runs.
        /// </summary>
        public static void CarregarPerfis(List<PerfilGenerico> pgs, List<PerfilCombustivel> pcs, List<PerfilBico> pbs)
        {
            CarregarPerfis(pgs, pcs, pbs, 0);
        }

        /// <summary>
        /// All three input lists must be non-null. A load for one connection replaces its three
        /// lists wholesale and leaves other connections untouched. Afterwards it stamps the read
        /// time in CacheDados and sets the airport flag from a generic value that is read through
        /// the connection-0 overload.
        /// </summary>
        public static void CarregarPerfis(List<PerfilGenerico> pgs, List<PerfilCombustivel> pcs, List<PerfilBico> pbs, int idConexaoBancoDados)
        {
            idConexaoBancoDados = definirIdConexaoBancoDados(idConexaoBancoDados);

            List<LeituraPerfilGenerico> perfisGenericos = new List<LeituraPerfilGenerico>();
            foreach (PerfilGenerico perfilGenerico in pgs)
            {
                // Only the value at position 0 is used. Its stored text wins over the default, and
                // its PDV id tags the record so LerValoresPerfisGenericos can return it.
                ValorPerfil valor = perfilGenerico.Valores.GetObjectInSpecifiedPosition(0);
                // A null default is replaced with an empty string on the entity itself, so the
                // Trim below cannot fail.
                if (perfilGenerico.ValorPadrao == null)
                    perfilGenerico.ValorPadrao = "";

                string valorBase = perfilGenerico.ValorPadrao.Trim();
                if (valor != null && valor.Valor != null)
                    valorBase = valor.Valor.Trim();
                // The generic value goes through the limit check, unlike the fuel and nozzle
                // defaults, so an empty numeric value becomes "0" and is then clamped.
                valorBase = VerificarLimitesValorPerfil(perfilGenerico, valorBase);

                // Boolean values are lower-cased so readers can compare them against lower-case
                // text, as the airport flag does with "s".
                if (perfilGenerico.TipoDado == "B")
                    valorBase = valorBase.ToLower();

                perfisGenericos.Add(new LeituraPerfilGenerico()
                {
                    IdPerfil = perfilGenerico.Id,
                    Valor = valorBase,
                    IdPDV = (valor != null && valor.PDV.Id > 0 ? valor.PDV.Id : 0)
                });
            }
            if (perfisGenericosPorIDConexaoBancoDados == null)
                perfisGenericosPorIDConexaoBancoDados = new Dictionary<int, List<LeituraPerfilGenerico>>();
            if (!perfisGenericosPorIDConexaoBancoDados.ContainsKey(idConexaoBancoDados))
                perfisGenericosPorIDConexaoBancoDados.Add(idConexaoBancoDados, null);
            perfisGenericosPorIDConexaoBancoDados[idConexaoBancoDados] = perfisGenericos;

            List<LeituraPerfilCombustivel> perfisCombustiveis = new List<LeituraPerfilCombustivel>();
            foreach (PerfilCombustivel perfilCombustivel in pcs)
            {
                // The default is only trimmed and, for booleans, lower-cased, with no limit check.
                // It is always added, even when no fuel has its own value.
                string valorBase2 = (perfilCombustivel.ValorPadrao ?? "").Trim();
                if (perfilCombustivel.TipoDado == "B")
                    valorBase2 = valorBase2.ToLower();

                perfisCombustiveis.Add(new LeituraPerfilCombustivel()
                {
                    IdPerfil = perfilCombustivel.Id,
                    Valor = valorBase2,
                    IdCombustivel = 0
                });

                // Skips the per-fuel loop when there are no values, or only one placeholder value
                // that is null or unsaved (Id 0).
                if (perfilCombustivel.Valores == null || perfilCombustivel.Valores.IsEmpty || 
                    ((perfilCombustivel.Valores.Count == 1 && (perfilCombustivel.Valores.GetObjectInSpecifiedPosition(0) == null || perfilCombustivel.Valores.GetObjectInSpecifiedPosition(0).Id == 0))))
                    continue;

                foreach (ValorPerfilCombustivel valorPerfilCombustivel in perfilCombustivel.Valores)
                {
                    // Values without text or without a saved fuel are ignored, so that fuel then
                    // reads the default.
                    if (valorPerfilCombustivel == null || valorPerfilCombustivel.Valor == null || valorPerfilCombustivel.Combustivel == null || valorPerfilCombustivel.Combustivel.Id == 0)
                        continue;

                    // The clamped text is written back into the entity before it is trimmed and
                    // stored; nozzle values below are handled the same way.
                    valorPerfilCombustivel.Valor = VerificarLimitesValorPerfil(perfilCombustivel, valorPerfilCombustivel.Valor);
                    string valorBase3 = valorPerfilCombustivel.Valor.Trim();
                    if (perfilCombustivel.TipoDado == "B")
                        valorBase3 = valorBase3.ToLower();

                    perfisCombustiveis.Add(new LeituraPerfilCombustivel()
                    {
                        IdPerfil = perfilCombustivel.Id,
                        Valor = valorBase3,
                        IdCombustivel = valorPerfilCombustivel.Combustivel.Id
                    });
                }
            }
            if (perfisCombustiveisPorIDConexaoBancoDados == null)
                perfisCombustiveisPorIDConexaoBancoDados = new Dictionary<int, List<LeituraPerfilCombustivel>>();
            if (!perfisCombustiveisPorIDConexaoBancoDados.ContainsKey(idConexaoBancoDados))
                perfisCombustiveisPorIDConexaoBancoDados.Add(idConexaoBancoDados, null);
            perfisCombustiveisPorIDConexaoBancoDados[idConexaoBancoDados] = perfisCombustiveis;

            List<LeituraPerfilBico> perfisBicos = new List<LeituraPerfilBico>();
            foreach (PerfilBico perfilBico in pbs)
            {
                string valorBase4 = (perfilBico.ValorPadrao ?? "").Trim();
                if (perfilBico.TipoDado == "B")
                    valorBase4 = valorBase4.ToLower();

                perfisBicos.Add(new LeituraPerfilBico()
                {
                    IdPerfil = perfilBico.Id,
                    Valor = valorBase4,
                    IdBico = 0
                });

                // Same placeholder test as for fuels: an empty list, or a single null or unsaved
                // value, adds nothing beyond the default.
                if (perfilBico.Valores == null || perfilBico.Valores.IsEmpty ||
                    ((perfilBico.Valores.Count == 1 && (perfilBico.Valores.GetObjectInSpecifiedPosition(0) == null || perfilBico.Valores.GetObjectInSpecifiedPosition(0).Id == 0))))
                    continue;

                foreach (ValorPerfilBico valorPerfilBico in perfilBico.Valores)
                {
                    if (valorPerfilBico == null || valorPerfilBico.Valor == null || valorPerfilBico.Bico == null || valorPerfilBico.Bico.Id == 0)
                        continue;

                    valorPerfilBico.Valor = VerificarLimitesValorPerfil(perfilBico, valorPerfilBico.Valor);
                    string valorBase5 = valorPerfilBico.Valor.Trim();
                    if (perfilBico.TipoDado == "B")
                        valorBase5 = valorBase5.ToLower();

                    perfisBicos.Add(new LeituraPerfilBico()
                    {
                        IdPerfil = perfilBico.Id,
                        Valor = valorBase5,
                        IdBico = valorPerfilBico.Bico.Id
                    });
                }
            }
            if (perfisBicosPorIDConexaoBancoDados == null)
                perfisBicosPorIDConexaoBancoDados = new Dictionary<int, List<LeituraPerfilBico>>();
            if (!perfisBicosPorIDConexaoBancoDados.ContainsKey(idConexaoBancoDados))
                perfisBicosPorIDConexaoBancoDados.Add(idConexaoBancoDados, null);
            perfisBicosPorIDConexaoBancoDados[idConexaoBancoDados] = perfisBicos;

            // Set only after all three lists are stored, so an exception while building them
            // leaves the flag and timestamp unchanged.
            PerfisCarregados = true;
            CacheDados.DataHoraUltimaLeituraParametros = DateTime.Now;

            //Leitura perfis fixos
            Util.HabilitarParticularidadesAeroporto = (LerValorPerfilGenerico(PerfisLogicos.HabilitarParticularidadesPostoAviacao) == "s");
        }

        /// <summary>
        /// Types "I" and "M" are clamped numerically, "L" goes to
        /// forcaValorPerfilLogicoComCondicao, and any other type is returned unchanged. Example
        /// with ValorMinimo 1 and ValorMaximo 99: "" becomes "0" and then "1", "150" becomes "99",
        /// and "50" stays "50".
        /// </summary>
        public static string VerificarLimitesValorPerfil(PerfilLogico pl, string valor)
        {
            try
            {
                switch (pl.TipoDado)
                {
                    case "I":
                    case "M":
                        if (valor == null || valor.Trim().Length == 0)
                            valor = "0";
                        if (valor == null || Convert.ToDouble(valor) < pl.ValorMinimo)
                            valor = pl.ValorMinimo+"";
                        else if (Convert.ToDouble(valor) > pl.ValorMaximo)
                            valor = pl.ValorMaximo+"";
                        break;
                    case "L":
                        valor = forcaValorPerfilLogicoComCondicao((PerfisLogicos)pl.Id, valor);
                        break;
                }
            }
            catch (Exception ex)
            {
                // The log line carries the profile id, value and type so a bad stored parameter
                // can be located.
                Util.GerarLog(TiposLog.Aplicacao, "ERRO no tipo de valor do parâmetro com PERFIL_LOGICO_ID = " + pl.Id + " - Valor: " + valor + " - Tipo: " + pl.TipoDado);
                throw ex;
            }
            return valor;
        }

        /// <summary>
        /// Only TipoComprovanteFiscalVenda has a rule: a value equal to the CupomFiscal id is
        /// replaced by the NFCe id. Every other profile and every other value is returned as given.
        /// </summary>
        private static string forcaValorPerfilLogicoComCondicao(PerfisLogicos perfil, string valor)
        {
            switch (perfil)
            {
                case PerfisLogicos.TipoComprovanteFiscalVenda:
                    if (Util.ToInt32(valor).Equals(Util.GetId(TiposDocumentoFiscalParametro.CupomFiscal)))
                    {
                        valor = Util.GetId(TiposDocumentoFiscalParametro.NFCe).ToString();
                    }
                    break;
            }
            return valor;
        }

        /// <summary>
        /// Changes the cached generic value without touching the database, and only the first
        /// record with this profile id. Nothing happens when the connection has no list or the
        /// profile is not in it. The new value skips the limit check and the boolean lower-casing
        /// done on load, and a later CarregarPerfis overwrites it.
        /// </summary>
        public static void AtualizarValorPerfilCarregadoMemoria(PerfisLogicos perfil, int idConexaoBancoDados, string novoValor)
        {
            idConexaoBancoDados = definirIdConexaoBancoDados(idConexaoBancoDados);

            if (perfisGenericosPorIDConexaoBancoDados == null ||
                !perfisGenericosPorIDConexaoBancoDados.ContainsKey(idConexaoBancoDados) ||
                perfisGenericosPorIDConexaoBancoDados[idConexaoBancoDados] == null)
                return ;

            LeituraPerfilGenerico perfil_ = perfisGenericosPorIDConexaoBancoDados[idConexaoBancoDados].Where(p => p.IdPerfil == (int)perfil).FirstOrDefault();
            if (perfil_ != null)
                perfil_.Valor = novoValor;

        }

        /// <summary>
        /// Converts the cached text with the TypeDescriptor converter for T. Any failure is logged
        /// and rethrown as a new Exception carrying the profile and the original message.
        /// </summary>
        public static T LerValorPerfilGenerico<T>(PerfisLogicos perfil)
        {
            try
            {
                TypeConverter tc = TypeDescriptor.GetConverter(typeof(T));
                return (T)tc.ConvertFromString(LerValorPerfilGenerico(perfil));
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Aplicacao, string.Format("Erro para converter tipo valor perfil genérico [{0}]: {1}", perfil, ex.Message));
                throw new Exception(string.Format("Ero na leitura do perfil {0}. {1}", perfil, ex.Message));
            }
        }

        public static string LerValorPerfilGenerico(PerfisLogicos perfil)
        {
            return LerValorPerfilGenerico(perfil, 0);
        }

        /// <summary>
        /// Returns null when nothing is loaded for the connection or the profile has no record;
        /// otherwise returns the first record's value, whatever PDV it belongs to.
        /// </summary>
        public static string LerValorPerfilGenerico(PerfisLogicos perfil, int idConexaoBancoDados)
        {
            idConexaoBancoDados = definirIdConexaoBancoDados(idConexaoBancoDados);

            if (perfisGenericosPorIDConexaoBancoDados == null || !perfisGenericosPorIDConexaoBancoDados.ContainsKey(idConexaoBancoDados) || perfisGenericosPorIDConexaoBancoDados[idConexaoBancoDados] == null)
                return null;

            LeituraPerfilGenerico perfil_ = perfisGenericosPorIDConexaoBancoDados[idConexaoBancoDados].Where(p => p.IdPerfil == (int)perfil).FirstOrDefault();
            if (perfil_ == null)
                return null;

            return perfil_.Valor;
        }

        public static List<LeituraPerfilGenerico> LerValoresPerfisGenericos(PerfisLogicos perfil)
        {
            return LerValoresPerfisGenericos(perfil, 0);
        }

        /// <summary>
        /// Returns only records tied to a PDV (IdPDV above 0), so a profile whose first value has
        /// no PDV yields an empty list. It returns null only when the connection has no list.
        /// </summary>
        public static List<LeituraPerfilGenerico> LerValoresPerfisGenericos(PerfisLogicos perfil, int idConexaoBancoDados)
        {
            idConexaoBancoDados = definirIdConexaoBancoDados(idConexaoBancoDados);

            if (perfisGenericosPorIDConexaoBancoDados == null || !perfisGenericosPorIDConexaoBancoDados.ContainsKey(idConexaoBancoDados) || perfisGenericosPorIDConexaoBancoDados[idConexaoBancoDados] == null )
                return null;

            List<LeituraPerfilGenerico> perfis_ = perfisGenericosPorIDConexaoBancoDados[idConexaoBancoDados].Where(p => p.IdPerfil == (int)perfil && p.IdPDV > 0).ToList();
            if (perfis_ == null)
                return null;

            return perfis_;
        }

        public static string LerValorPerfilCombustiveis(PerfisLogicos perfil, int idCombustivel)
        {
            return LerValorPerfilCombustiveis(perfil, idCombustivel, 0);
        }
        
        /// <summary>
        /// Looks for the fuel's own record first, then falls back to the profile default. Example:
        /// with default "10" and fuel 3 set to "12", fuel 3 reads "12" and fuel 7 reads "10". The
        /// result is null only if the profile was never loaded for this connection.
        /// </summary>
        public static string LerValorPerfilCombustiveis(PerfisLogicos perfil, int idCombustivel, int idConexaoBancoDados)
        {
            idConexaoBancoDados = definirIdConexaoBancoDados(idConexaoBancoDados);

            if (perfisCombustiveisPorIDConexaoBancoDados == null || 
                !perfisCombustiveisPorIDConexaoBancoDados.ContainsKey(idConexaoBancoDados) || 
                perfisCombustiveisPorIDConexaoBancoDados[idConexaoBancoDados] == null)
                return null;

            LeituraPerfilCombustivel perfil_ = perfisCombustiveisPorIDConexaoBancoDados[idConexaoBancoDados].Where(p => p.IdPerfil == (int)perfil && p.IdCombustivel == idCombustivel).FirstOrDefault();
            if (perfil_ == null)
            {
                perfil_ = perfisCombustiveisPorIDConexaoBancoDados[idConexaoBancoDados].Where(p => p.IdPerfil == (int)perfil && p.IdCombustivel == 0).FirstOrDefault();
                if (perfil_ == null)
                    return null;
            }

            return perfil_.Valor;
        }

        public static string LerValorPerfilBico(PerfisLogicos perfil, int idBico)
        {
            return LerValorPerfilBico(perfil, idBico, 0);
        }

        /// <summary>
        /// Same two-step lookup as for fuels, by nozzle id, with the IdBico 0 record as the
        /// default.
        /// </summary>
        public static string LerValorPerfilBico(PerfisLogicos perfil, int idBico, int idConexaoBancoDados)
        {
            idConexaoBancoDados = definirIdConexaoBancoDados(idConexaoBancoDados);

            if (perfisBicosPorIDConexaoBancoDados == null ||
                !perfisBicosPorIDConexaoBancoDados.ContainsKey(idConexaoBancoDados) ||
                perfisBicosPorIDConexaoBancoDados[idConexaoBancoDados] == null)
                return null;

            LeituraPerfilBico perfil_ = perfisBicosPorIDConexaoBancoDados[idConexaoBancoDados].Where(p => p.IdPerfil == (int)perfil && p.IdBico == idBico).FirstOrDefault();
            if (perfil_ == null)
            {
                perfil_ = perfisBicosPorIDConexaoBancoDados[idConexaoBancoDados].Where(p => p.IdPerfil == (int)perfil && p.IdBico == 0).FirstOrDefault();
                if (perfil_ == null)
                    return null;
            }
            return perfil_.Valor;
        }

        /// <summary>
        /// While replication runs with a positive connection id, that id overrides the one passed
        /// in, including the default 0; otherwise the argument is returned unchanged.
        /// </summary>
        private static int definirIdConexaoBancoDados(int idConexaoBancoDados)
        {
            if (CacheDados.ProcessandoReplicacaoDados &&
                CacheDados.IdConexaoBancoDadosExecutandoReplicacao > 0)
                idConexaoBancoDados = CacheDados.IdConexaoBancoDadosExecutandoReplicacao;
            return idConexaoBancoDados;
        }

    }
}
