using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public class ReducaoZ
    {
        /// <summary>
        /// Recupera lista de ReducaoZ de um determinado periodo para ser exibida em listagem.
        /// </summary>
        /// <returns></returns>
        public static List<Data.ReducaoZ> RecuperarListaReducoesZPorPeriodo(DateTime dataInicial, DateTime dataFinal)
        {
            // Moves the end date to the last millisecond of the same day, so the whole final day
            // is included.
            dataFinal = dataFinal.AddDays(1.0);
            dataFinal = dataFinal.AddMilliseconds(-1.0);

            return (from rz in DAO.Query<Data.ReducaoZ>(Sistema.Sessao) where rz.DataMovimento >= dataInicial && rz.DataMovimento <= dataFinal select rz).ToList();
        }

        /// <summary>
        /// Verifica no banco de dados por meio do número da última Redução enviado pelo ECF 
        /// se essa Redução Z já foi impressa anteriormente no ECF
        /// </summary>
        /// <param name="numeroUltimaRZECF">Número do contador de Redução Z do registrador</param>
        /// <returns>Redução Z encontrada</returns>
        public static RenlaZa.Data.ReducaoZ VerificarExistenciaReducaoZ(RenlaZa.Data.ECF ecf, Int16 numeroUltimaRZECF)
        {
            ICriteria _Criteria = Sistema.Sessao.CreateCriteria<Data.ReducaoZ>();

            // Filters by both counter and printer, since counters repeat across printers.
            _Criteria.Add(Restrictions.Eq("ContadorReducaoZ", numeroUltimaRZECF));
            _Criteria.Add(Restrictions.Eq("ECF", ecf));

            IList<Data.ReducaoZ> reducaoZ = null;

            try
            {
                reducaoZ = _Criteria.List<Data.ReducaoZ>();
            }
            catch (Exception e)
            {
                throw e;
            }
            if (Util.IsNullOrEmpty(reducaoZ))
            {
                return null;
            }
            else
            {
                // If several rows match, only the first one returned is used.
                return reducaoZ[0];
            }
        }

        /// <summary>
        /// Salva a reducaoZ bem como a lista de Totalizadores Parciais nela contida
        /// </summary>
        /// <param name="reducaoZ"></param>
        public static void Incluir(RenlaZa.Data.ReducaoZ reducaoZ)
        {
            // Preenche DataHoraGravacao com a data/hora atual do computador
            reducaoZ.DataHoraGravacaoCPU = DateTime.Now;

            // Obtém a data/hora configurada na impressora fiscal
            reducaoZ.DataHoraGravacaoECF = ComunicacaoECF.ObterDataHoraECF();

            List<ComandoBD> listaComandoBD = new List<ComandoBD>();

            listaComandoBD.Add(new ComandoBD(reducaoZ, TipoComandoBD.Inserir));

            foreach (TotalizadorNFReducaoZ totalizador in reducaoZ.TotalizadoresNF)
            {
                listaComandoBD.Add(new ComandoBD(totalizador, TipoComandoBD.Inserir));
            }

            foreach (TotalizadorParcialReducaoZ tot in reducaoZ.TotalizadoresParciais)
            {
                // The tax code is set on each partial totalizer before its insert command is
                // built.
                tot.CodigoFisco = Fiscal.ObterCodigoFiscalTotalizadorParcialRZ(tot);
                listaComandoBD.Add(new ComandoBD(tot, TipoComandoBD.Inserir));
            }

			// The receipt range is derived only when both ends are unset. A range that already has
			// a value is left as it is.
			if (reducaoZ.COOInicial <= 0 && reducaoZ.COOFinal <= 0)
			{
				int numUltimoCOO = 0;

				// Takes the operation counter stored in the previous reduction on the same
				// printer. Its receipts are the lower bound here, and 0 is used when no such
				// reduction exists.
				object consultaPontoPart = Sistema.Sessao.CreateCriteria<Data.ReducaoZ>()
					.SetProjection(Data.Extensions.SetAlias("ContadorOrdemOperacao"))
					.Add(Restrictions.Eq("this.ECF.Id", reducaoZ.ECF.Id))
					.Add(Restrictions.Eq("this.ContadorReducaoZ", (Int16)(reducaoZ.ContadorReducaoZ - 1)))
					.SetMaxResults(1)
					.UniqueResult<int>();

				if (consultaPontoPart != null)
					numUltimoCOO = Convert.ToInt32(consultaPontoPart);

				// Sales on this printer between the previous reduction's counter and this one's,
				// both ends excluded. For example, with 100 and 150 the range covers receipts 101
				// to 149.
				object consultaCOO = Sistema.Sessao.CreateCriteria<Data.Venda>()
					.SetProjection(Projections.Min("NumeroCOO"), Projections.Max("NumeroCOO"))
					.Add(Restrictions.Eq("this.ECF.Id", reducaoZ.ECF.Id))
					.Add(Restrictions.Gt("this.NumeroCOO", numUltimoCOO))
					.Add(Restrictions.Lt("this.NumeroCOO", reducaoZ.ContadorOrdemOperacao))
					.UniqueResult();

				// If the query finds no sales, Min and Max come back null and both ends are set to
				// 0.
				if (consultaCOO != null && consultaCOO is object[] && (consultaCOO as object[]).Length == 2)
				{
					reducaoZ.COOInicial = ((consultaCOO as object[])[0] as Int32?).GetValueOrDefault();
					reducaoZ.COOFinal = ((consultaCOO as object[])[1] as Int32?).GetValueOrDefault();
				}
			}

            // The reduction, its totalizers and the derived range are all written in one
            // transaction.
            DAO.ExecutarComandosTransacionados(listaComandoBD);
        }

        public static void Atualizar(Melnorel.RenlaZa.Data.ReducaoZ reducaoZ)
        {
            List<ComandoBD> listaComandoBD = new List<ComandoBD>();

            listaComandoBD.Add(new ComandoBD(reducaoZ, TipoComandoBD.Atualizar));

            DAO.ExecutarComandosTransacionados(listaComandoBD);
        }

        /// <summary>
        /// Returns the gross sales of this reduction, that is its grand total minus the grand total
        /// of the previous reduction on the same printer. It returns -1 when there is no previous
        /// reduction or when the total went down. For example, 5000 and 3800 give 1200.
        /// </summary>
        public static double ObterTotalVendaBrutaSubtraindoUltimoGT(RenlaZa.Data.ReducaoZ rz)
        {

            ICriteria _Criteria = Sistema.Sessao.CreateCriteria<RenlaZa.Data.ReducaoZ>()
            .SetProjection(Data.Extensions.SetAlias("TotalGeral"))
            .SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(RenlaZa.Data.ReducaoZ)));

            _Criteria.Add(Restrictions.Eq("ECF", rz.ECF));
            // The counter is cast back to Int16 because the arithmetic promotes it to int. It must
            // match the mapped property type.
            _Criteria.Add(Restrictions.Eq("ContadorReducaoZ", (Int16)(rz.ContadorReducaoZ - 1)));

            IList<Data.ReducaoZ> reducaoZ = null;

            try
            {
                reducaoZ = _Criteria.List<Data.ReducaoZ>();
            }
            catch (Exception e)
            {
                throw e;
            }
            if (Util.IsNullOrEmpty(reducaoZ))
            {
                return -1;
            }
            
            // If several rows match, the last one in the list is used.
            if(rz.TotalGeral < reducaoZ[(reducaoZ.Count - 1)].TotalGeral)
                return -1;

            else
            {
                return rz.TotalGeral - reducaoZ[(reducaoZ.Count - 1)].TotalGeral;
            }
        }

        /// <summary>
        /// Recupera lista de ReducaoZ de um determinado periodo e ECF para ser exibida em listagem.
        /// </summary>
        /// <returns></returns>
        public static List<Data.ReducaoZ> RecuperarListaReducaoZPorPeriodo(DateTime dataInicial, DateTime dataFinal, int idECF)
        {
            // Extends the end date to the last millisecond of that day, so the whole final day is
            // included.
            dataFinal = dataFinal.AddDays(1.0).AddMilliseconds(-1.0);

            // The rows are sorted by printer user number, then reduction counter, then restart
            // counter.
            return (from reducaoZ in DAO.Query<Data.ReducaoZ>(Sistema.Sessao) where reducaoZ.DataMovimento >= dataInicial && reducaoZ.DataMovimento <= dataFinal && reducaoZ.ECF.Id == idECF orderby reducaoZ.NumeroUsuarioECF, reducaoZ.ContadorReducaoZ, reducaoZ.ContadorReinicioOperacao select reducaoZ).ToList();
        }

        /// <summary>
        /// Verifica se os ultimos 10 dias possuem redução Z lida
        /// </summary>
        /// <param name="idECF">Identificador do ECF</param>
        /// <returns>Verdadeiro se existe ao menos um registro de RZ em ao menos um dos dez dias passados como periodo</returns>
        public static bool VerificarExistenciaDadosReducoesZLidosUltimosDezDias(int idECF)
        {
            // The window covers eleven calendar days, from ten days ago up to the end of today. It
            // is checked against the computer's recording time, not the movement date.
            DateTime dataInicial = DateTime.Today.AddDays(-10);
            DateTime dataFinal = DateTime.Today.AddDays(1).AddMilliseconds(-1);

            IQueryOver<Data.ReducaoZ, Data.ReducaoZ> query = Sistema.Sessao.QueryOver<Data.ReducaoZ>().Where(z => z.ECF.Id == idECF && z.DataHoraGravacaoCPU >= dataInicial && z.DataHoraGravacaoCPU <= dataFinal)
                .Select(p => p.Id);

            query.Take(1);

            // Id 0 or no row both give false.
            return query.SingleOrDefault<int>() > 0;
        }

        /// <summary>
        /// Recupera lista de ReducaoZ de um determinado periodo para ser exibida em listagem.
        /// </summary>
        /// <returns></returns>
        public static List<Data.ReducaoZ> RecuperarListaReducaoZPorPeriodo(DateTime dataInicial, DateTime dataFinal)
        {
            dataFinal = dataFinal.AddDays(1.0).AddMilliseconds(-1.0);

            return (from reducaoZ in DAO.Query<Data.ReducaoZ>(Sistema.Sessao) where reducaoZ.DataMovimento >= dataInicial && reducaoZ.DataMovimento <= dataFinal orderby reducaoZ.NumeroUsuarioECF, reducaoZ.ContadorReducaoZ, reducaoZ.ContadorReinicioOperacao select reducaoZ).ToList();
        }        
        /// <summary>
        /// Recupera lista de TotalizadorParcialReducaoZ para ser exibida em listagem.
        /// </summary>
        /// <returns></returns>
        public static List<Data.TotalizadorParcialReducaoZ> RecuperarListaTotalizadorParcialPorReducaoZ(int idReducaoZ)
        {
            return (from totalizadorParcial in DAO.Query<Data.TotalizadorParcialReducaoZ>(Sistema.Sessao) where totalizadorParcial.ReducaoZ.Id == idReducaoZ select totalizadorParcial).ToList();
        }

        /// <summary>
        /// Recupera a reducao Z pelo ECF e pela data do movimento
        /// </summary>
        /// <returns></returns>
        public static Data.ReducaoZ RecuperarReducaoZ(Melnorel.RenlaZa.Data.ECF ecf, DateTime dataMovimento)
        {
            // Matches the movement date exactly, including the time part, and returns the first
            // match or null.
            return (from reducaoZ in DAO.Query<Data.ReducaoZ>(Sistema.Sessao) where reducaoZ.DataMovimento == dataMovimento && reducaoZ.ECF == ecf select reducaoZ).FirstOrDefault();
        }
    }
}
