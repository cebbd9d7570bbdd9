using System;
using System.Collections.Generic;
using System.Linq;

using NHibernate;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Class LeituraPerfis - Classe do controle dos perfils de leitura dos parâmetros
    /// </summary>
    public class LeituraPerfis
    {
        #region Attributes

        /// <summary>
        /// Each dictionary is keyed by database connection id; id 0 is the default connection used
        /// by the overloads that take no id. Each list holds the values read for that connection.
        /// </summary>
        private static Dictionary<int, List<LeituraPerfilGenerico>> perfisGenericosPorIDConexaoBancoDados = null;
        private static Dictionary<int, List<LeituraPerfilCombustivel>> perfisCombustiveisPorIDConexaoBancoDados = null;
        private static Dictionary<int, List<LeituraPerfilBico>> perfisBicosPorIDConexaoBancoDados = null;

        /// <summary>
        /// Propriedade - Obtém ou define um valor que indica se os perfils de leitura de até o momento já foram carregados
        /// </summary>
        public static bool PerfisCarregados { get; set; }

        #endregion

        #region Set Methods

        /// <summary>
        /// Método - Carrega os perfils em memória padrão
        /// </summary>
        /// 
        /// <param name="pgs">List<PerfilGenerico></param>
        /// <param name="pc">List<PerfilCombustivel></param>
        /// <param name="pb">List<PerfilBico></param>
        /// 
        /// <returns>Nenhum valor é retornado</returns> 
        public static void CarregarPerfis(List<PerfilGenerico> pgs, List<PerfilCombustivel> pcs, List<PerfilBico> pbs)
        {
            // Connection id 0 is the default. During data replication definirIdConexaoBancoDados
            // may still redirect it to the replicating connection.
            CarregarPerfis(pgs, pcs, pbs, 0);
        }

        /// <summary>
        /// Method - Carrega os perfils em memória
        /// </summary>
        /// 
        /// <param name="pgs">List<PerfilGenerico></param>
        /// <param name="pcs">List<PerfilCombustivel></param>
        /// <param name="pbs">List<PerfilBico></param>
        /// <param name="idConexaoBancoDados">int</param>
        /// 
        /// <returns>Nenhum valor é retornado</returns> 
        /// 
        public static void CarregarPerfis(List<PerfilGenerico> pgs, List<PerfilCombustivel> pcs, List<PerfilBico> pbs, int idConexaoBancoDados)
        {
            // This runs before anything is stored, so a load made during replication replaces the
            // replicating connection's lists, not the requested ones.
            idConexaoBancoDados = definirIdConexaoBancoDados(idConexaoBancoDados);

            List<LeituraPerfilGenerico> leituraPerfisGenericos = new List<LeituraPerfilGenerico>();

            foreach (PerfilGenerico pg in pgs)
            {
                // Only the first stored value counts. When there is none, or its Valor is null,
                // the trimmed ValorPadrao is used instead.
                ValorPerfil vp = pg.Valores.GetObjectInSpecifiedPosition<ValorPerfil>(0);
                string valor = pg.ValorPadrao.Trim();

                if (vp != null && vp.Valor != null)
                {
                    valor = vp.Valor.Trim();
                }

                // Clamping happens before lowercasing. Numeric types are brought into
                // [ValorMinimo, ValorMaximo]; for example, "150" with a maximum of 100 becomes
                // "100".
                valor = VerificarLimitesValorPerfil(pg, valor);

                // Boolean values ("B") are stored in lower case, so readers compare against "s"
                // and similar lowercase literals.
                if (pg.TipoDado == "B")
                {
                    valor = valor.ToLower();
                }

                leituraPerfisGenericos.Add(new LeituraPerfilGenerico() { IdPerfil = pg.Id, Valor = valor });
            }

            if (perfisGenericosPorIDConexaoBancoDados == null)
            {
                perfisGenericosPorIDConexaoBancoDados = new Dictionary<int, List<LeituraPerfilGenerico>>();
            }

            if (!perfisGenericosPorIDConexaoBancoDados.ContainsKey(idConexaoBancoDados))
            {
                // The key is added with null and filled on the next line, so a reload always
                // replaces the whole list for that connection and never merges with it.
                perfisGenericosPorIDConexaoBancoDados.Add(idConexaoBancoDados, null);
            }

            perfisGenericosPorIDConexaoBancoDados[idConexaoBancoDados] = leituraPerfisGenericos;

            List<LeituraPerfilCombustivel> leituraPerfisCombustiveis = new List<LeituraPerfilCombustivel>();

            foreach (PerfilCombustivel pc in pcs)
            {
                string valor = (pc.ValorPadrao ?? "").Trim();

                if (pc.TipoDado == "B")
                {
                    valor = valor.ToLower();
                }

                // The entry with IdCombustivel 0 holds the default value.
                // LerValorPerfilCombustiveis falls back to it when no per-fuel entry matches.
                leituraPerfisCombustiveis.Add(new LeituraPerfilCombustivel() { IdPerfil = pc.Id, Valor = valor, IdCombustivel = 0 });

                if (pc.Valores != null && !pc.Valores.IsEmpty)
                {
                    // A collection holding exactly one element with Id 0, or a null first element,
                    // is skipped. Any other collection is walked entry by entry.
                    if (((ICollection<ValorPerfilCombustivel>)pc.Valores).Count != 1 || (pc.Valores.GetObjectInSpecifiedPosition<ValorPerfilCombustivel>(0) != null && pc.Valores.GetObjectInSpecifiedPosition<ValorPerfilCombustivel>(0).Id != 0))
                    {

                        foreach (ValorPerfilCombustivel vpc in pc.Valores)
                        {
                            // Entries with a null value, no fuel, or fuel id 0 are ignored, so
                            // they can never overwrite the default row.
                            if (vpc != null && vpc.Valor != null && vpc.Combustivel != null && vpc.Combustivel.Id != 0)
                            {
                                // This writes the clamped value back onto the mapped entity, so
                                // the object passed in is changed as well.
                                vpc.Valor = VerificarLimitesValorPerfil(pc, vpc.Valor);

                                valor = vpc.Valor.Trim();

                                if (pc.TipoDado == "B")
                                {
                                    valor = valor.ToLower();
                                }

                                leituraPerfisCombustiveis.Add(new LeituraPerfilCombustivel() { IdPerfil = pc.Id, Valor = valor, IdCombustivel = vpc.Combustivel.Id });

                            }
                        }

                    }
                }

            }

            if (perfisCombustiveisPorIDConexaoBancoDados == null)
            {
                perfisCombustiveisPorIDConexaoBancoDados = new Dictionary<int, List<LeituraPerfilCombustivel>>();
            }

            if (!perfisCombustiveisPorIDConexaoBancoDados.ContainsKey(idConexaoBancoDados))
            {
                perfisCombustiveisPorIDConexaoBancoDados.Add(idConexaoBancoDados, null);
            }

            perfisCombustiveisPorIDConexaoBancoDados[idConexaoBancoDados] = leituraPerfisCombustiveis;

            List<LeituraPerfilBico> leituraPerfisBicos = new List<LeituraPerfilBico>();

            foreach (PerfilBico pb in pbs)
            {
                string valor = (pb.ValorPadrao ?? "").Trim();

                if (pb.TipoDado == "B")
                {
                    valor = valor.ToLower();
                }

                // The entry with IdBico 0 holds the default for the nozzle, which
                // LerValorPerfilBico reads when no per-nozzle entry exists.
                leituraPerfisBicos.Add(new LeituraPerfilBico() { IdPerfil = pb.Id, Valor = valor, IdBico = 0 });

                if (pb.Valores != null && !pb.Valores.IsEmpty)
                {
                    // This uses the same rule as for fuels: a single element with Id 0, or a null
                    // first element, is treated as having no per-nozzle values.
                    if (((ICollection<ValorPerfilBico>)pb.Valores).Count != 1 || (pb.Valores.GetObjectInSpecifiedPosition<ValorPerfilBico>(0) != null && pb.Valores.GetObjectInSpecifiedPosition<ValorPerfilBico>(0).Id != 0))
                    {

                        foreach (ValorPerfilBico vpb in pb.Valores)
                        {

                            if (vpb != null && vpb.Valor != null && vpb.Bico != null && vpb.Bico.Id != 0)
                            {
                                // As with fuels, the clamped value is stored back into the
                                // ValorPerfilBico entity.
                                vpb.Valor = VerificarLimitesValorPerfil(pb, vpb.Valor);

                                valor = vpb.Valor.Trim();

                                if (pb.TipoDado == "B")
                                {
                                    valor = valor.ToLower();
                                }

                                leituraPerfisBicos.Add(new LeituraPerfilBico() { IdPerfil = pb.Id, Valor = valor, IdBico = vpb.Bico.Id });

                            }
                        }

                    }
                }

            }

            if (perfisBicosPorIDConexaoBancoDados == null)
            {
                perfisBicosPorIDConexaoBancoDados = new Dictionary<int, List<LeituraPerfilBico>>();
            }

            if (!perfisBicosPorIDConexaoBancoDados.ContainsKey(idConexaoBancoDados))
            {
                perfisBicosPorIDConexaoBancoDados.Add(idConexaoBancoDados, null);
            }

            perfisBicosPorIDConexaoBancoDados[idConexaoBancoDados] = leituraPerfisBicos;

            // This is set only after all three lists are stored. If an exception is thrown midway,
            // the earlier lists stay replaced and this flag is left as it was.
            PerfisCarregados = true;

            CacheDados.DataHoraUltimaLeituraParametros = DateTime.Now;

            // This reads through the default connection overload, not idConexaoBancoDados. It
            // compares with lowercase "s", which relies on the lowercasing of "B" values above.
            Util.HabilitarParticularidadesAeroporto = LerValorPerfilGenerico(PerfisLogicos.HabilitarParticularidadesPostoAviacao) == "s";

        }

        /// <summary>
        /// Método - Verifica se o valor do perfil possuí os tamanhos e limites permitidos de acordo com seu respectivo tipo de dado configurado no Banco de Dados a partir do objeto de perfil informado na declaração
        /// </summary>
        /// <param name="pl">PerfilLogico</param>
        /// <param name="valor"></param>
        /// <returns></returns>
        public static string VerificarLimitesValorPerfil(PerfilLogico pl, string valor)
        {
            try
            {
                // Only types "I" and "M" are range-checked; every other type is returned
                // unchanged.
                if (pl.TipoDado == "I" || pl.TipoDado == "M")
                {
                    // A null or blank numeric value is treated as "0" and then clamped, so it
                    // becomes ValorMinimo if 0 is below the minimum.
                    if (valor == null || valor.Trim().Length == 0)
                    {
                        valor = "0";
                    }

                    if (valor == null || Convert.ToDouble(valor) < pl.ValorMinimo)
                    {
                        valor = pl.ValorMinimo.ToString();
                    }
                    else if (Convert.ToDouble(valor) > pl.ValorMaximo)
                    {
                        valor = pl.ValorMaximo.ToString();
                    }
                }
            }
            catch (Exception exc)
            {
                Util.GerarLog(TiposLog.Erro, "ERRO no tipo de valor do parâmetro com PERFIL_LOGICO_ID = " +
                              pl.Id.ToString() + " - Valor: " + valor + " - Tipo: " + pl.TipoDado);

                // "throw exc" rethrows the same exception object but resets its stack trace to
                // this method.
                throw exc;
            }

            return valor;
        }

        /// <summary>
        /// Método - Atualiza o valor atual em memória do perfil genérico informado na declaração
        /// </summary>
        /// 
        /// <param name="perfil">Tipo enumerado perfil lógico</param>
        /// <param name="idConexaoBancoDados">int</param>
        /// <param name="novoValor">String</param>
        public static void AtualizarValorPerfilCarregadoMemoria(PerfisLogicos perfil, int idConexaoBancoDados, string novoValor)
        {
            idConexaoBancoDados = definirIdConexaoBancoDados(idConexaoBancoDados);

            // This does nothing when no generic list has been loaded for the connection.
            if (perfisGenericosPorIDConexaoBancoDados == null || !perfisGenericosPorIDConexaoBancoDados.ContainsKey(idConexaoBancoDados) || perfisGenericosPorIDConexaoBancoDados[idConexaoBancoDados] == null)
            {
                return;
            }

            // Only the first entry with the id is updated, and the value is stored exactly as
            // given, with no clamping or lowercasing.
            LeituraPerfilGenerico lpg = (perfisGenericosPorIDConexaoBancoDados[idConexaoBancoDados].Where(p => p.IdPerfil == (int)perfil).FirstOrDefault());

            if (lpg != null)
            {
                lpg.Valor = novoValor;
            }
        }

        #endregion

        #region Get Methods

        /// <summary>
        /// Método - Busca o valor do perfil genérico informado na declaração a partir do banco de dados
        /// </summary>
        ///
        /// <param name="perfil">Tipo enumerado perfil lógico</param>
        ///
        /// <returns>string</returns>
        public static string LerValorPerfilGenerico(PerfisLogicos perfil)
        {
            return LerValorPerfilGenerico(perfil, 0);
        }

        /// <summary>
        /// Método - Busca o valor do perfil genérico informado na declaração a partir do banco de dados
        /// </summary>
        ///
        /// <param name="perfil">Tipo enumerado perfil lógico</param>
        /// <param name="idConexaoBancoDados">int</param>
        ///
        /// <returns>string</returns>
        public static string LerValorPerfilGenerico(PerfisLogicos perfil, int idConexaoBancoDados)
        {
            idConexaoBancoDados = definirIdConexaoBancoDados(idConexaoBancoDados);

            // This returns null both when nothing has been loaded for the connection and when the
            // setting is absent; callers cannot tell the two apart.
            if (perfisGenericosPorIDConexaoBancoDados == null || !perfisGenericosPorIDConexaoBancoDados.ContainsKey(idConexaoBancoDados) || perfisGenericosPorIDConexaoBancoDados[idConexaoBancoDados] == null)
            {
                return null;
            }

            LeituraPerfilGenerico lpg = (from p in perfisGenericosPorIDConexaoBancoDados[idConexaoBancoDados]
                                         where
                                             p.IdPerfil == (int)perfil
                                         select p).FirstOrDefault();

            if (lpg == null)
            {
                return null;
            }

            return lpg.Valor;
        }

        /// <summary>
        /// Método - Busca o valor do perfil genérico de combustivel informado na declaração a partir do banco de dados
        /// </summary>
        ///
        /// <param name="perfil">Tipo enumerado perfil lógico</param>
        /// <param name="idCombustivel">int</param>
        ///
        /// <returns>string</returns>
        public static string LerValorPerfilCombustiveis(PerfisLogicos perfil, int idCombustivel)
        {
            return LerValorPerfilCombustiveis(perfil, idCombustivel, 0);
        }

        /// <summary>
        /// Método - Busca o valor do perfil genérico de combustivel informado na declaração a partir do banco de dados
        /// </summary>
        ///
        /// <param name="perfil">Tipo enumerado perfil lógico</param>
        /// <param name="idCombustivel">int</param>
        /// <param name="idConexaoBancoDados">int</param>
        ///
        /// <returns>string</returns>
        public static string LerValorPerfilCombustiveis(PerfisLogicos perfil, int idCombustivel, int idConexaoBancoDados)
        {
            idConexaoBancoDados = definirIdConexaoBancoDados(idConexaoBancoDados);

            if (perfisCombustiveisPorIDConexaoBancoDados == null || !perfisCombustiveisPorIDConexaoBancoDados.ContainsKey(idConexaoBancoDados) || perfisCombustiveisPorIDConexaoBancoDados[idConexaoBancoDados] == null)
            {
                return null;
            }

            LeituraPerfilCombustivel lpc = (from p in perfisCombustiveisPorIDConexaoBancoDados[idConexaoBancoDados]
                                            where
                                                p.IdPerfil == (int)perfil && p.IdCombustivel == idCombustivel
                                            select p).FirstOrDefault();

            // If no entry exists for the specific fuel, the default row with IdCombustivel 0 is
            // used. Passing idCombustivel 0 reads the default directly.
            if (lpc == null)
            {
                lpc = (from p in perfisCombustiveisPorIDConexaoBancoDados[idConexaoBancoDados]
                       where
                           p.IdPerfil == (int)perfil && p.IdCombustivel == 0
                       select p).FirstOrDefault();

                if (lpc == null)
                {
                    return null;
                }
            }

            return lpc.Valor;
        }

        /// <summary>
        /// Método - Busca o valor do perfil genérico do bico informado na declaração a partir do banco de dados
        /// </summary>
        ///
        /// <param name="perfil">Tipo enumerado perfil lógico</param>
        /// <param name="idBico">int</param>
        ///
        /// <returns>string</returns>
        public static string LerValorPerfilBico(PerfisLogicos perfil, int idBico)
        {
            return LerValorPerfilBico(perfil, idBico, 0);
        }

        /// <summary>
        /// Método - Busca o valor do perfil genérico do bico informado na declaração a partir do banco de dados
        /// </summary>
        ///
        /// <param name="perfil">Tipo enumerado perfil lógico</param>
        /// <param name="idBico">int</param>
        ///
        /// <returns>string</returns>
        public static string LerValorPerfilBico(PerfisLogicos perfil, int idBico, int idConexaoBancoDados)
        {
            idConexaoBancoDados = definirIdConexaoBancoDados(idConexaoBancoDados);

            if (perfisBicosPorIDConexaoBancoDados == null || !perfisBicosPorIDConexaoBancoDados.ContainsKey(idConexaoBancoDados) || perfisBicosPorIDConexaoBancoDados[idConexaoBancoDados] == null)
            {
                return null;
            }

            LeituraPerfilBico lpb = (from p in perfisBicosPorIDConexaoBancoDados[idConexaoBancoDados]
                                     where
                                         p.IdPerfil == (int)perfil && p.IdBico == idBico
                                     select p).FirstOrDefault();

            // If no entry exists for the specific nozzle, the default row with IdBico 0 is used.
            if (lpb == null)
            {
                lpb = (from p in perfisBicosPorIDConexaoBancoDados[idConexaoBancoDados]
                       where
                           p.IdPerfil == (int)perfil && p.IdBico == 0
                       select p).FirstOrDefault();

                if (lpb == null)
                {
                    return null;
                }
            }

            return lpb.Valor;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Método - Fazer a definição do id da conexão a ser utilizada na leitura do perfil
        /// </summary>
        ///
        /// <param name="idConexaoBancoDados">int</param>
        ///
        /// <returns>int</returns>
        private static int definirIdConexaoBancoDados(int idConexaoBancoDados)
        {
            // While replication is running with a positive connection id, every read and write
            // goes to that connection, overriding whatever id the caller passed.
            if (CacheDados.ProcessandoReplicacaoDados && CacheDados.IdConexaoBancoDadosExecutandoReplicacao > 0)
            {
                idConexaoBancoDados = CacheDados.IdConexaoBancoDadosExecutandoReplicacao;
            }

            return idConexaoBancoDados;
        }

        #endregion
    }

    #region Classe Auxiliar

    /// <summary>
    /// Class LeituraPerfilGenerico - Classe genérica da entidade utilizada em perfil genérico
    /// </summary>
    internal class LeituraPerfilGenerico
    {
        #region Get/Set
        
        /// <summary>
        /// Método - Obtém ou define o id do perfil
        /// </summary>
        public int IdPerfil { get; set; }
        /// <summary>
        /// Método - Obtém ou define o valor do perfil
        /// </summary>
        public string Valor { get; set; }
        
        #endregion
    }

    /// <summary>
    /// Class LeituraPerfilCombustivel - Classe utilizada em perfil de combustiveis
    /// </summary>
    internal class LeituraPerfilCombustivel : LeituraPerfilGenerico
    {
        #region Get/Set 
        
        /// <summary>
        /// Método - Obtém ou define o id do combustivel
        /// </summary>
        public int IdCombustivel { get; set; }
        
        #endregion
    }

    /// <summary>
    /// Class LeituraPerfilBico - Classe utilizada em perfil de bicos
    /// </summary>
    internal class LeituraPerfilBico : LeituraPerfilGenerico
    {
        #region Get/Set
        
        /// <summary>
        /// Método - Obtém ou define o id do bico
        /// </summary>
        public int IdBico { get; set; }
        
        #endregion
    }
    #endregion
}
