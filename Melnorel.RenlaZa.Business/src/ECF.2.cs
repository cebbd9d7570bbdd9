/*
 * Static queries and an upsert for ECF records, all run through the shared NHibernate session in
 * Sistema.Sessao. Atualizar matches an incoming record to a stored one by serial number before
 * saving it through DAO. The remaining methods read Reduções Z, documents and sales by ECF, period
 * or movement date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public class ECF
    {
        public static Data.ECF RecuperarPorId(int id)
        {
            return Sistema.Sessao.QueryOver<Data.ECF>().Where(e => e.Id == id).SingleOrDefault();
        }

        public static Data.ECF Atualizar(Data.ECF ecf)
        {
            // UniqueResult throws if more than one stored ECF has this serial number; zero matches
            // gives null and the record is saved as new.
            var ecfBD = Sistema.Sessao.CreateCriteria<Data.ECF>().Add(Restrictions.Eq("NumeroSerie", ecf.NumeroSerie)).UniqueResult<Data.ECF>();
            if (ecfBD != null && ecfBD.Id > 0)
            {
                // Taking over the stored Id and sync timestamp turns the save into an update of
                // that row and keeps the timestamp from being overwritten.
                ecf.Id = ecfBD.Id;
                ecf.DataHoraSincronismoDados = ecfBD.DataHoraSincronismoDados;
            }

            ecf.CodigoNacional = TabelaNacionalCodigosECF.ObterCodigoNacionalECF(ecf.IdFabricante, ecf.Modelo, ecf.VersaoFirmware);

            // Evicting the loaded copy keeps the session from holding two objects with the same Id
            // when ecf is saved.
            if (DAO.LazyLoad && ecfBD != null)
                Sistema.Sessao.Evict(ecfBD);

            DAO.Salvar(ecf);

            return ecf;
        }

        public static List<DocumentoECF> RecuperarDocumentosECFPorPerido(DateTime dataInicial, DateTime dataFinal, Int32 idECF)
        {
            // A dataFinal at midnight becomes 23:59:00 of that day, so the end date counts as a
            // whole day up to that minute.
            dataFinal = dataFinal.AddHours(23);
            dataFinal = dataFinal.AddMinutes(59);
            return DAO.Query<DocumentoECF>(Sistema.Sessao).Where(d => d.ECF.Id == idECF && d.DataMovimentoECF >= dataInicial && d.DataMovimentoECF <= dataFinal).OrderBy(d => d.ECF.NumeroUsuario).ThenBy(d => d.ContadorOrdemOperacao).ToList();
        }

        public static Int32 VerificarQtdReducoesZ(String numeroSerieECF)
        {
            DetachedCriteria dcECF = DetachedCriteria.For<Data.ECF>();
            dcECF.Add(Restrictions.Eq("NumeroSerie", numeroSerieECF));
            // The subquery takes the Id of at most one ECF with this serial number; if none
            // exists, the count is 0.
            dcECF.SetProjection(Data.Extensions.SetAlias("Id"));
            dcECF.SetMaxResults(1);
            var criteria = Sistema.Sessao.CreateCriteria<ReducaoZ>();
            criteria.Add(Subqueries.PropertyEq("ECF.Id", dcECF));
            criteria.SetProjection(Projections.Count("Id"));
            return criteria.UniqueResult<Int32>();
        }

        public static Boolean VerificarExistenciaOutraRZMesmoDiaMovimento(ReducaoZ rz)
        {
            // Matches any other Redução Z with the same movement date, whatever its ECF; a found
            // Id above 0 means true.
            return Sistema.Sessao.QueryOver<ReducaoZ>().
                                        Where(r => r.DataMovimento == rz.DataMovimento && r.Id != rz.Id).
                                        Select(r => r.Id).Take(1).SingleOrDefault<Int32>() > 0;
        }

        internal static object ObterPrimeiroDocumentoDiaAtual()
        {
            Venda venda = Sistema.Sessao.CreateCriteria<Venda>()
                .Add(Restrictions.Eq("this.DataMovimentoECF", DateTime.Today))
                .Add(Restrictions.IsNotNull("ECF.Id"))
                .Add(Restrictions.Gt("ECF.Id", 0))
                .AddOrder(new Order("this.DataHoraInicioOperacaoECF", true))
                .SetMaxResults(1)
                .UniqueResult<Venda>();

            DocumentoECF documentoECF = Sistema.Sessao.CreateCriteria<DocumentoECF>()
                .Add(Restrictions.Eq("this.DataMovimentoECF", DateTime.Today))
                .Add(Restrictions.IsNotNull("ECF.Id"))
                .Add(Restrictions.Gt("ECF.Id", 0))
                .AddOrder(new Order("this.DataHoraEncerramentoDocumento", true))
                .SetMaxResults(1)
                .UniqueResult<DocumentoECF>();

            object obj = null;
            // A missing result becomes MaxValue, so it never wins the comparison. With a sale at
            // 08:00 and a document at 08:05, the sale is returned. A tie goes to the sale, and
            // null comes back when neither exists.
            DateTime vendaTime = venda != null ? venda.DataHoraInicioOperacaoECF : DateTime.MaxValue;
            DateTime documentoECFTime = documentoECF != null ? documentoECF.DataHoraEncerramentoDocumento : DateTime.MaxValue;

            if (vendaTime <= documentoECFTime && venda != null)
            {
                obj = venda;
            }
            else if (documentoECF != null)
            {
                obj = documentoECF;
            }

            return obj;
        }
    }
}
