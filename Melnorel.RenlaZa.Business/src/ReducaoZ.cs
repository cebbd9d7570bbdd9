/*
 * Stores and queries end-of-day closing reports and their totals through the shared session
 * Sistema.Sessao. Incluir saves a new report: it stamps the times, queues inserts for the report
 * and its totalizers, and fills the report's COO range from the previous report and the sales made
 * since then. It then hands all the commands to DAO.ExecutarComandosTransacionados in a single
 * call. The other methods look reports up by period, by ECF and counter, or by movement date, and
 * compute the sales between two consecutive grand totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Linq;

using System.Collections;
using System.Data;
using NHibernate.Criterion;
using NHibernate;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
    public class ReducaoZ
    {
        /// <summary>
        /// The time of day on dataInicial is used unchanged. For the end bound, a date at midnight
        /// is widened to the last millisecond of that day. No ordering is applied.
        /// </summary>
        public static List<Data.ReducaoZ> RecuperarListaReducoesZPorPeriodo(DateTime dataInicial, DateTime dataFinal)
        {

            if (dataFinal.TimeOfDay == TimeSpan.Zero)
            {
                dataFinal = dataFinal.AddDays(1);
                dataFinal = dataFinal.AddMilliseconds(-1);
            }

            List<Data.ReducaoZ> retorno = DAO.Query<Data.ReducaoZ>(Sistema.Sessao).Where(a => a.DataMovimento >= dataInicial && a.DataMovimento <= dataFinal).ToList();

            return retorno;

        }

        /// <summary>
        /// Returns the first report with this counter on this ECF, or null when there is none.
        /// </summary>
        public static Data.ReducaoZ VerificarExistenciaReducaoZ(Data.ECF ecf, Int16 numeroUltimaRZECF)
        {

            #region consulta

            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.ReducaoZ>();

            criteria.Add(Restrictions
                            .Eq("ContadorReducaoZ", numeroUltimaRZECF));

            criteria.Add(Restrictions.Eq("ECF",ecf));

            IList<Data.ReducaoZ> lista = null;
            try
            {
                lista = criteria.List<Data.ReducaoZ>();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            #endregion

            if (Util.IsNullOrEmpty(lista))
                return null;

            return lista[0];


        }

        /// <summary>
        /// The report command is queued first, then the non-fiscal totalizers, then the partial
        /// totalizers, so the report comes before its children in the list.
        /// </summary>
        public static void Incluir(Data.ReducaoZ reducaoZ)
        {
            reducaoZ.DataHoraGravacaoCPU = DateTime.Now;
            // The recording time is taken twice: once from the local clock and once from the
            // printer.
            reducaoZ.DataHoraGravacaoECF = ComunicacaoECF.ObterDataHoraECF();

            List<ComandoBD> listaComandos = new List<ComandoBD>();

            listaComandos.Add(new ComandoBD(reducaoZ, TipoComandoBD.Insercao));
            foreach (TotalizadorNFReducaoZ item in reducaoZ.TotalizadoresNF)
                listaComandos.Add(new ComandoBD(item, TipoComandoBD.Insercao));
            
            foreach (TotalizadorParcialReducaoZ item in reducaoZ.TotalizadoresParciais)
            {
                // Each partial totalizer gets its fiscal code before its insert is queued.
                item.CodigoFisco = Business.Fiscal.ObterCodigoFiscalTotalizadorParcialRZ(item);
                listaComandos.Add(new ComandoBD(item, TipoComandoBD.Insercao));
            }

            #region Grava Numero de COO inicial e final da RZ

            // The COO range is derived only when both ends are unset (zero or negative). A caller
            // that supplies either end keeps the values it supplied.
            if (reducaoZ.COOInicial <= 0 && reducaoZ.COOFinal <= 0)
            {
                //Recupera o ultimo numero de cooFinal pelo numero de RZANTERIOR
                ICriteria subCrit = Sistema.Sessao.CreateCriteria<Data.ReducaoZ>()
                    .SetProjection(Projections.Property("ContadorOrdemOperacao").SetAlias("ContadorOrdemOperacao"))
                    .Add(Restrictions.Eq("this.ECF.Id", reducaoZ.ECF.Id))
                    .Add(Restrictions.Eq("this.ContadorReducaoZ", (short)(reducaoZ.ContadorReducaoZ - 1)))
                    .SetMaxResults(1);

                // Looks up the ContadorOrdemOperacao of the report whose counter is one lower on
                // the same ECF. For example, with current counter 151 this is the report numbered
                // 150.
                int numeroDaRZAnterior = subCrit.UniqueResult<int>();


                //Rescupera cooInicial como o minimo do número da venda ateh o maximo da ultima COO final
                subCrit = Sistema.Sessao.CreateCriteria<Data.Venda>()
                    .SetProjection(Projections.Min("NumeroCOO"), Projections.Max("NumeroCOO"))
                    .Add(Restrictions.Eq("this.ECF.Id", reducaoZ.ECF.Id))
                    .Add(Restrictions.Gt("this.NumeroCOO", numeroDaRZAnterior))
                    .Add(Restrictions.Lt("this.NumeroCOO", reducaoZ.ContadorOrdemOperacao));

                // Takes the smallest and largest sale COO on this ECF that is strictly greater
                // than the previous report's COO and strictly less than this report's. For
                // example, with 1200 and 1350 and sales numbered 1201 to 1349, the range becomes
                // 1201 to 1349.
                Object linhaSaida = subCrit.UniqueResult();

                // The two aggregates come back as a two-element array. When no sale matches, both
                // values are null and the range ends stay 0.
                if (linhaSaida != null)
                    if (linhaSaida is Object[])
                        if ((linhaSaida as Object[]).Length == 2)
                        {
                            reducaoZ.COOInicial = (((linhaSaida as Object[])[0]) as int?).GetValueOrDefault();
                            reducaoZ.COOFinal = (((linhaSaida as Object[])[1]) as int?).GetValueOrDefault();
                        }



            }



            #endregion


            // The COO range is set on the report before the queued commands are run.
            DAO.ExecutarComandosTransacionados(listaComandos);

        }

        /// <summary>
        /// Queues a single update for the report alone; its totalizers are not included.
        /// </summary>
        public static void Atualizar(Data.ReducaoZ reducaoZ)
        {
            List<ComandoBD> listaComandos = new List<ComandoBD>();
            listaComandos.Add(new ComandoBD(reducaoZ, TipoComandoBD.Atualizacao));

            DAO.ExecutarComandosTransacionados(listaComandos);
        }

        /// <summary>
        /// Reads only the previous report's TotalGeral on the same ECF, mapped back onto ReducaoZ
        /// objects.
        /// </summary>
        public static double ObterTotalVendaBrutaSubtraindoUltimoGT(Data.ReducaoZ rz)
        {

            #region consulta

            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.ReducaoZ>()
                .SetProjection(Projections.Property("TotalGeral").SetAlias("TotalGeral"))
                .SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.ReducaoZ)));

            criteria.Add(Restrictions
                            .Eq("ECF", rz.ECF));

            criteria.Add(Restrictions
                .Eq("ContadorReducaoZ", (short)(rz.ContadorReducaoZ - 1)));

            IList<Data.ReducaoZ> lista = null;
            try
            {
                lista = criteria.List<Data.ReducaoZ>();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            #endregion

            // Returns -1 when there is no previous report or when the current grand total is lower
            // than the previous one.
            if (lista == null || lista.Count <= 0 || rz.TotalGeral < lista[lista.Count - 1].TotalGeral)
                return -1;

            // The difference is taken from the last row returned. For example, 12,500.00 minus
            // 10,000.00 gives 2,500.00.
            return rz.TotalGeral - lista[lista.Count - 1].TotalGeral;
        }

        public static List<Data.ReducaoZ> RecuperarListaReducaoZPorPeriodo(DateTime dataInicial, DateTime dataFinal, int idECF)
        {

            // Moves the end bound to the last millisecond of dataFinal's day, so the whole final
            // day is included.
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1); 

            // Within the period and ECF, results are ordered by printer user number, then report
            // counter, then restart counter.
            List<Data.ReducaoZ> retorno = DAO.Query<Data.ReducaoZ>(Sistema.Sessao).
                Where(r => r.DataMovimento >= dataInicial && r.DataMovimento <= dataFinal && r.ECF.Id == idECF).
                OrderBy(r => r.NumeroUsuarioECF).ThenBy(r => r.ContadorReducaoZ).ThenBy(r => r.ContadorReinicioOperacao).ToList();

            return retorno;

        }

        /// <summary>
        /// Tests the recording time stamped by Incluir, not the movement date.
        /// </summary>
        public static bool VerificarExistenciaDadosReducoesZLidosUltimosDezDias(int idECF)
        {
            // The window runs from midnight ten days ago to the last millisecond of today. Called
            // on the 20th, it covers the 10th at 00:00 up to the end of the 20th.
            DateTime dataInicial = DateTime.Today.AddDays(-10);
            DateTime dataFinal = DateTime.Today.AddDays(1).AddMilliseconds(-1);

            // Fetches at most one matching Id. An empty result leaves count at 0, which makes the
            // method return false.
            int count = Sistema.Sessao.QueryOver<Data.ReducaoZ>().Where(r => r.ECF.Id == idECF
                                                                        && r.DataHoraGravacaoCPU >= dataInicial
                                                                        && r.DataHoraGravacaoCPU <= dataFinal).Select(r => r.Id).
                                                                        Take(1).SingleOrDefault<int>();

            return count > 0;

        }

        public static List<Data.ReducaoZ> RecuperarListaReducaoZPorPeriodo(DateTime dataInicial, DateTime dataFinal)
        {

            // Same window and ordering as the ECF-specific overload, but over all ECFs.
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

            List<Data.ReducaoZ> retorno = DAO.Query<Data.ReducaoZ>(Sistema.Sessao).
                Where(r => r.DataMovimento >= dataInicial && r.DataMovimento <= dataFinal).
                OrderBy(r => r.NumeroUsuarioECF).ThenBy(r => r.ContadorReducaoZ).ThenBy(r => r.ContadorReinicioOperacao).ToList();

            return retorno;

        }

        /// <summary>
        /// Loads the partial totalizers belonging to the report with this Id.
        /// </summary>
        public static List<TotalizadorParcialReducaoZ> RecuperarListaTotalizadorParcialPorReducaoZ(int idReducaoZ)
        {
            List<TotalizadorParcialReducaoZ> retorno = DAO.Query<TotalizadorParcialReducaoZ>(Sistema.Sessao)
                                                            .Where(t => t.ReducaoZ.Id == idReducaoZ).ToList();

            return retorno;
        }

        public static Data.ReducaoZ RecuperarReducaoZ(Data.ECF ecf, DateTime dataMovimento)
        {
            // Matches the movement date exactly, including its time part, and returns null when no
            // report matches.
            return DAO.Query<Data.ReducaoZ>(Sistema.Sessao).FirstOrDefault(r => r.DataMovimento == dataMovimento && r.ECF == ecf);
        }
    }
}
