/*
 * Static helpers that use the shared session Sistema.Sessao to read and save fiscal printer
 * records and their documents. Atualizar finds the stored printer by serial number and copies its
 * id and sync time onto the incoming object. It then sets the national code and saves through DAO.
 * The other methods read documents in a date range, count closing reports through a subquery on
 * the serial number, test for another closing on the same movement date, and return whichever of
 * today's first sale or first document came earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
  public class ECF
  {
    /// <summary>
    /// Returns null when no printer has this id.
    /// </summary>
    public static Data.ECF RecuperarPorId(int id)
    {
      return Sistema.Sessao.
        QueryOver<Data.ECF>()
        .Where(e => e.Id == id)
        .SingleOrDefault();
    }

    /// <summary>
    /// Salva dados da ECF no banco de dados, baseado no número de série da ECF
    /// </summary>
    /// <param name="ecf"></param>
    /// <returns></returns>
    public static Data.ECF Atualizar(Data.ECF ecf)
    {
      ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.ECF>();
      criteria.Add(Restrictions.Eq("NumeroSerie", ecf.NumeroSerie));
      // UniqueResult gives null when no stored printer has this serial, and throws if several do.
      Data.ECF ecfPersistida = criteria.UniqueResult<Data.ECF>();

      if (ecfPersistida != null && ecfPersistida.Id > 0)
      {
        // Taking the stored Id makes the save update the existing row instead of inserting a new
        // one, and the sync timestamp is kept from the database rather than from the caller's
        // object.
        ecf.Id = ecfPersistida.Id;
        ecf.DataHoraSincronismoDados = ecfPersistida.DataHoraSincronismoDados;
      }

      ecf.CodigoNacional = TabelaNacionalCodigosECF.ObterCodigoNacionalECF(ecf.IdFabricante, ecf.Modelo, ecf.VersaoFirmware);

      // With lazy loading on, the loaded instance is evicted so the session does not hold two
      // objects with the same id when ecf is saved.
      if (DAO.LazyLoad && ecfPersistida != null)
        Sistema.Sessao.Evict(ecfPersistida);

      DAO.Salvar(ecf);

      return ecf;
    }

    public static List<Data.DocumentoECF> RecuperarDocumentosECFPorPerido(DateTime dataInicial,
                                                                           DateTime dataFinal,
                                                                           int idECF)
    {
      // Moves a midnight end date to 23:59 of that day, so documents from the final day are
      // included.
      dataFinal = dataFinal.AddHours(23);
      dataFinal = dataFinal.AddMinutes(59);

      List<Data.DocumentoECF> lstDocumentos = DAO.Query<Data.DocumentoECF>(Sistema.Sessao)
                                                  .Where(d => d.ECF.Id == idECF
                                                              && d.DataMovimentoECF >= dataInicial
                                                              && d.DataMovimentoECF <= dataFinal)
                                                  .OrderBy(d => d.ECF.NumeroUsuario)
                                                  .ThenBy(d => d.ContadorOrdemOperacao)
                                                  .ToList();
      return lstDocumentos;
    }

    public static int VerificarQtdReducoesZ(string numeroSerieECF)
    {
      // Turns the serial number into a single printer id, and SetMaxResults(1) keeps the subquery
      // scalar for PropertyEq.
      DetachedCriteria dc2 = DetachedCriteria.For<Data.ECF>()
        .Add(Restrictions.Eq("NumeroSerie", numeroSerieECF))
        .SetProjection(Data.Extensions.SetAlias("Id"))
        .SetMaxResults(1);

      ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.ReducaoZ>();
      criteria.Add(Subqueries.PropertyEq("ECF.Id", dc2));
      criteria.SetProjection(Projections.Count("Id"));

      // Gives 0 when the serial is unknown or the printer has no closings.
      return criteria.UniqueResult<Int32>();
    }

    public static bool VerificarExistenciaOutraRZMesmoDiaMovimento(Data.ReducaoZ rz)
    {
      // Leaves out rz itself by id; with no match SingleOrDefault yields 0, so any positive id
      // means another closing exists.
      int idReducaoZ = Sistema.Sessao.QueryOver<Data.ReducaoZ>()
                          .Where(r => r.DataMovimento == rz.DataMovimento 
                                      && r.Id != rz.Id)
                          .Select(r => r.Id)
                          .Take(1)
                          .SingleOrDefault<Int32>();

      return (idReducaoZ > 0);
    }

    internal static object ObterPrimeiroDocumentoDiaAtual()
    {      
      // Earliest sale of today with a printer set, by operation start time.
      ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Venda>();
      criteria.Add(Restrictions.Eq("this.DataMovimentoECF", DateTime.Today));
      criteria.Add(Restrictions.IsNotNull("ECF.Id"));
      criteria.Add(Restrictions.Gt("ECF.Id", 0));
      criteria.AddOrder(new Order("this.DataHoraInicioOperacaoECF", true));

      criteria.SetMaxResults(1);

      Data.Venda primeiraVenda = criteria.UniqueResult<Data.Venda>();      

      // Earliest printer document of today, by closing time.
      criteria = Sistema.Sessao.CreateCriteria<Data.DocumentoECF>();
      criteria.Add(Restrictions.Eq("this.DataMovimentoECF", DateTime.Today));      
      criteria.Add(Restrictions.IsNotNull("ECF.Id"));
      criteria.Add(Restrictions.Gt("ECF.Id", 0));
      criteria.AddOrder(new Order("this.DataHoraEncerramentoDocumento", true));

      criteria.SetMaxResults(1);

      Data.DocumentoECF primeiroDocumento = criteria.UniqueResult<Data.DocumentoECF>();

      object documentoSelecionado = null;
      // A missing result becomes DateTime.MaxValue so the other one wins the comparison, and on
      // equal times the sale is chosen.
      DateTime dataInicioVenda = (primeiraVenda != null ? primeiraVenda.DataHoraInicioOperacaoECF : DateTime.MaxValue);
      DateTime dataInicioDocumentoNFCe = (primeiroDocumento != null ? primeiroDocumento.DataHoraEncerramentoDocumento : DateTime.MaxValue);

      if (dataInicioVenda <= dataInicioDocumentoNFCe && primeiraVenda != null)
        documentoSelecionado = primeiraVenda;
      else if (primeiroDocumento != null)
        documentoSelecionado = primeiroDocumento;

      // Null when neither exists; otherwise the caller gets a Venda or a DocumentoECF and must
      // check which.
      return documentoSelecionado;
    }
  }
}
