/*
 * Mirrors back-office rows for instalment parcels, electronic-invoice status, NFModelo1 invoices
 * and statements into local NHibernate entities through the shared Sessao. Each processor splits a
 * pipe-separated key, looks up the local record, turns an update of a missing record into an
 * insert and a delete into a status change, and resolves linked payment slips and requisitions. A
 * missing link is fetched on demand through replicarItemAvulsoDeRetaguardaParaCaixa and then
 * queried again. Changes are flushed before the previous and current customers are queued in
 * Replicador.ListaIdsClientesRecalcularPosicaoCredito, which is skipped during the initial
 * replication.
 */
using Melnorel.RenlaZa.Business;
namespace Melnorel.RenlaZa.Replicador.Business
{

  #region Using(s)

  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Linq;
  using System.Threading;
  using System.Xml;
  using Melnorel.RenlaZa.Data;
  using Melnorel.RenlaZa.Data.Enum;
  using NHibernate;
  using NHibernate.Criterion;
  using Pessoa = Data.Pessoa;
  using Sistema = Melnorel.RenlaZa.Business.Sistema;

  #endregion

  public partial class CaixaRetaguarda
  {

    #region Parcela Crediario

    /// <summary>
    /// Processa PARCELA_CREDIARIO no CaixaRetaguarda
    /// </summary>
    /// <param name="dadosPF"></param>
    /// <param name="id"></param>
    /// <param name="tipo"></param>
    private void processarParcelaCrediario(DataRow dadosPF, string id, Data.Enum.TiposOperacaoReplicacao tipo)
    {
      // The id has the form "Empresa|Requisicao|Parcela"; for "3|1520|2" the lookup matches
      // EmpresaId 3, RequisicaoPFWinId 1520 and NumeroParcela 2. A key with fewer than three parts
      // makes splited[2] throw IndexOutOfRangeException.
      var criteria = Sessao.CreateCriteria<ParcelaCrediario>();
      var splited = id.Split('|');
      criteria.Add(Restrictions.Eq("EmpresaId", splited[0].ToInt32()));
      criteria.Add(Restrictions.Eq("RequisicaoPFWinId", splited[1].ToInt32()));
      criteria.Add(Restrictions.Eq("NumeroParcela", splited[2].ToInt32()));
      // The query asks for one result, so the three key columns together are expected to identify
      // a single parcel.
      var parcelaCrediarioSalvo = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<ParcelaCrediario>(Sessao, criteria, 3);
      var parcelaExiste = parcelaCrediarioSalvo != null;

      // verifica se é uma parcela novo e precisa de alguns cuidados especiais...
      if (!parcelaExiste && dadosPF != null)
      {
        // When the row carries a positive CFWIN_ID, PDV_ID and EMPRESA_ID, the parcel may already
        // exist locally under its requisition's own keys rather than the back-office keys, so a
        // second lookup is tried before treating it as new.
        var parcelaNoZEROE = dadosPF.Field<int?>("CFWIN_ID").GetValueOrDefault() > 0 && dadosPF.Field<short?>("PDV_ID").GetValueOrDefault() > 0 && dadosPF.Field<int?>("EMPRESA_ID").GetValueOrDefault() > 0;
        if (parcelaNoZEROE)
        {
          criteria = Sessao.CreateCriteria<ParcelaCrediario>();
          criteria.Add(Restrictions.Eq("NumeroParcela", splited[2].ToInt32()));
          criteria.CreateAlias("this.Requisicao", "Requisicao");
          // This second match uses the requisition's local Id, terminal number, movement date and
          // company, plus the parcel number from the key. A null DAT_MOVIMENTO becomes
          // DateTime.MinValue and will not match a real date.
          criteria.Add(Restrictions.Eq("Requisicao.Id", dadosPF.Field<int?>("CFWIN_ID").GetValueOrDefault()));
          criteria.Add(Restrictions.Eq("Requisicao.NumeroPDV", dadosPF.Field<short?>("PDV_ID").GetValueOrDefault()));
          criteria.Add(Restrictions.Eq("Requisicao.DataMovimento", dadosPF.Field<DateTime?>("DAT_MOVIMENTO").GetValueOrDefault()));
          criteria.Add(Restrictions.Eq("Requisicao.EmpresaId", dadosPF.Field<int?>("EMPRESA_ID").GetValueOrDefault()));

          // If this match succeeds, the record is updated in place, and the back-office keys set
          // further down are written onto it.
          parcelaCrediarioSalvo = criteria.UniqueResult<ParcelaCrediario>();
          parcelaExiste = parcelaCrediarioSalvo != null;
        }
      }

      // recupera dados anteriores (se tiver)
      var idCPF = parcelaCrediarioSalvo != null && parcelaCrediarioSalvo.Requisicao != null && parcelaCrediarioSalvo.Requisicao.Cliente != null ? ((Pessoa)parcelaCrediarioSalvo.Requisicao.Cliente).Id : 0;
      // The debtor and slip-customer ids are captured before any change, so a parcel that loses or
      // changes its customer still queues the former customer for recalculation.
      var idCPFBoleto = parcelaCrediarioSalvo != null && parcelaCrediarioSalvo.Boleto != null && parcelaCrediarioSalvo.Boleto.Cliente != null ? parcelaCrediarioSalvo.Boleto.Cliente.Id : 0;
      // An update for a record that does not exist locally becomes an insert, so replication can
      // recover rows that were never copied.
      if (!parcelaExiste && tipo == Data.Enum.TiposOperacaoReplicacao.Atualizar)
        tipo = Data.Enum.TiposOperacaoReplicacao.Inserir;

      // Deletar
      if (tipo == Data.Enum.TiposOperacaoReplicacao.Deletar)
      {
        // Deleting a record that does not exist locally does nothing and queues nobody.
        if (!parcelaExiste)
          return;
        // Deletion is a status change, so the parcel stays linked to its requisition and slip and
        // its customers are still queued below.
        parcelaCrediarioSalvo.Situacao = SituacoesNotaPrazo.Cancelada;
        Sessao.Update(parcelaCrediarioSalvo);
      }
      else
      {
        // insere ou atualiza...
        var atualizado = false;
        // From here on dadosPF is read for both inserts and updates.
        parcelaCrediarioSalvo = parcelaCrediarioSalvo ?? new ParcelaCrediario();

        // Boleto
        var boletoId = dadosPF.Field<int?>("BOLETO_ID").GetValueOrDefault();
        // A missing or zero BOLETO_ID detaches any slip currently linked.
        if (boletoId <= 0)
        {
          if (parcelaCrediarioSalvo.Boleto != null)
          {
            parcelaCrediarioSalvo.Boleto = null;
            atualizado = true;
          }
        }
        else
        {
          var boletoEmpresaId = dadosPF.Field<int?>("EMPRESA_BOLETO_ID").GetValueOrDefault();
          // The slip is looked up only when the link is absent or points to a different
          // back-office id or company, which avoids a query when nothing changed.
          if (parcelaCrediarioSalvo.Boleto == null || parcelaCrediarioSalvo.Boleto.PFWinId != boletoId || parcelaCrediarioSalvo.Boleto.EmpresaId != boletoEmpresaId)
          {
            criteria = Sessao.CreateCriteria<Boleto>();
            criteria.Add(Restrictions.Eq("EmpresaId", boletoEmpresaId));
            criteria.Add(Restrictions.Eq("PFWinId", boletoId));
            var boleto = criteria.UniqueResult<Boleto>();
            if (boleto == null)
            {
              // tenta disparar o replicador e tenta recuperar...
              replicarItemAvulsoDeRetaguardaParaCaixa("BOLETO", string.Format("{0}|{1}", boletoEmpresaId, boletoId));
              // The on-demand replication of the slip runs before the same criteria is executed
              // again. If the slip is still missing, the exception aborts this parcel before
              // anything is saved.
              boleto = criteria.UniqueResult<Boleto>(); if (boleto == null)
                throw new Exception("Não foi encontrado no PFWin o Boleto com ID = " + boletoId + " (EMPRESA " + boletoEmpresaId + ")");
            }
            // Only the local Id is set on a new instance, so the parcel references the existing
            // slip row by key.
            parcelaCrediarioSalvo.Boleto = new Boleto { Id = boleto.Id };
            atualizado = true;
          }
        }

        // Requisição
        var requisicaoId = dadosPF.Field<int?>("REQUISICAO_ID").GetValueOrDefault();
        // The requisition link follows the same rules as the slip: zero clears it, a change
        // triggers a lookup, and a requisition still missing after on-demand replication throws.
        if (requisicaoId <= 0)
        {
          if (parcelaCrediarioSalvo.Requisicao != null)
          {
            parcelaCrediarioSalvo.Requisicao = null;
            atualizado = true;
          }
        }
        else
        {
          // The requisition is looked up under the parcel's own EMPRESA_ID, whereas the slip uses
          // EMPRESA_BOLETO_ID.
          var requisicaoEmpresaId = dadosPF.Field<int?>("EMPRESA_ID").GetValueOrDefault();
          if (parcelaCrediarioSalvo.Requisicao == null || parcelaCrediarioSalvo.Requisicao.PFWinId != requisicaoId || parcelaCrediarioSalvo.Requisicao.EmpresaId != requisicaoEmpresaId)
          {
            criteria = Sessao.CreateCriteria<Requisicao>();
            criteria.Add(Restrictions.Eq("EmpresaId", requisicaoEmpresaId));
            criteria.Add(Restrictions.Eq("PFWinId", requisicaoId));
            var requisicao = criteria.UniqueResult<Requisicao>();
            if (requisicao == null)
            {
              // tenta disparar o replicador e tenta recuperar...
              replicarItemAvulsoDeRetaguardaParaCaixa("REQUISICAO", string.Format("{0}|{1}", requisicaoEmpresaId, requisicaoId));
              requisicao = criteria.UniqueResult<Requisicao>();
              if (requisicao == null)
                throw new Exception("Não foi encontrada no PFWin a Requisição com ID = " + requisicaoId + " (EMPRESA " + requisicaoEmpresaId + ")");
            }
            parcelaCrediarioSalvo.Requisicao = new Requisicao { Id = requisicao.Id };
            atualizado = true;
          }
        }

        // Dados genéricos do registro
        parcelaCrediarioSalvo.DataVencimento = dadosPF.Field<DateTime?>("DAT_VENCIMENTO").GetValueOrDefault();
        // Field<int> throws if these columns are DBNull, so EMPRESA_ID, REQUISICAO_ID and
        // PARCELA_CREDIARIO_ID must be present.
        parcelaCrediarioSalvo.EmpresaId = dadosPF.Field<int>("EMPRESA_ID");
        parcelaCrediarioSalvo.RequisicaoPFWinId = dadosPF.Field<int>("REQUISICAO_ID");
        parcelaCrediarioSalvo.NumeroParcela = dadosPF.Field<int>("PARCELA_CREDIARIO_ID");
        // A positive RECIBO_PAGAMENTO_ID means the parcel was paid, so it becomes Liquidada;
        // otherwise it is set back to Aberta, even if it had been Liquidada before.
        parcelaCrediarioSalvo.Situacao = dadosPF.Field<int?>("RECIBO_PAGAMENTO_ID").GetValueOrDefault() > 0 ? SituacoesNotaPrazo.Liquidada : SituacoesNotaPrazo.Aberta;
        // A null VAL_TOTAL is stored as 0.
        parcelaCrediarioSalvo.Valor = (double)dadosPF.Field<decimal?>("VAL_TOTAL").GetValueOrDefault();
        parcelaCrediarioSalvo.NumeroDocumento = dadosPF.Field<string>("NUM_DOCUMENTO");

        // Save is used for new rows and Update for loaded ones, following the parcelaExiste flag
        // from the lookups.
        if (!parcelaExiste)
          Sessao.Save(parcelaCrediarioSalvo);
        else
          Sessao.Update(parcelaCrediarioSalvo);
      }

      // Pending changes are written before the customer queue is built, so the recalculation sees
      // the new state.
      Sessao.Flush();

      // pra atualizar as posições de crédito do cliente devedor e do cliente do boleto, caso existam
      if (!Replicador.ProcessandoReplicacaoInicial)
      {
        // novos 
        if (
          parcelaCrediarioSalvo.Requisicao != null
          && parcelaCrediarioSalvo.Requisicao.Cliente != null
          && ((Pessoa)parcelaCrediarioSalvo.Requisicao.Cliente).Id > 0
          && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(((Pessoa)parcelaCrediarioSalvo.Requisicao.Cliente).Id))
          Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(((Pessoa)parcelaCrediarioSalvo.Requisicao.Cliente).Id);
        // antigos
        if (idCPF > 0 && ((parcelaCrediarioSalvo.Requisicao == null || parcelaCrediarioSalvo.Requisicao.Cliente == null || ((Pessoa)parcelaCrediarioSalvo.Requisicao.Cliente).Id == 0)
                          || idCPF != ((Pessoa)parcelaCrediarioSalvo.Requisicao.Cliente).Id))
        {
          // The former debtor is queued when the parcel no longer has a customer or now belongs to
          // someone else. For example, if the customer changes from 7 to 9, both 9 and 7 end up
          // queued once each.
          if (!Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(idCPF))
            Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(idCPF);
        }
        // novos
        if (parcelaCrediarioSalvo.Boleto != null && parcelaCrediarioSalvo.Boleto.Cliente != null && parcelaCrediarioSalvo.Boleto.Cliente.Id > 0
            && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(parcelaCrediarioSalvo.Boleto.Cliente.Id))
          Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(parcelaCrediarioSalvo.Boleto.Cliente.Id);
        // antigos
        if (idCPFBoleto > 0 && ((parcelaCrediarioSalvo.Boleto == null || parcelaCrediarioSalvo.Boleto.Cliente == null || parcelaCrediarioSalvo.Boleto.Cliente.Id == 0)
                                || idCPFBoleto != parcelaCrediarioSalvo.Boleto.Cliente.Id))
        {
          // The same rule applies to the slip's customer: a former slip owner is queued when the
          // slip link was removed or now points to another customer.
          if (!Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(idCPFBoleto))
            Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(idCPFBoleto);
        }
      }
    }

    #endregion Parcela Crediario

    #region NF-e

    /// <summary>
    /// Processa NFELETRONICA no CaixaRetaguarda
    /// </summary>
    /// <param name="dadosPF">Dados do PFWin</param>
    /// <param name="id">Empresa|NF Model 1 ID</param>
    /// <param name="tipo">Tipo de Operação</param>
    private void processarNFEletronica(DataRow dadosPF, string id, Data.Enum.TiposOperacaoReplicacao tipo)
    {
      // se tiver sendo apenas incluída na verdade o processamento do XML já terá criado a NFModelo1, então nem faz nada...

      // só tratamos a alteração, que atualiza o status PfWin das notas
      if (tipo != Data.Enum.TiposOperacaoReplicacao.Atualizar)
        return;

      // recupera os dados XML da NFe
      var strXML = dadosPF.Field<string>("DADOS_XML");
      // Only updates reach this point. Without the stored XML, the invoice number cannot be found,
      // so the row fails instead of being skipped.
      if (strXML.IsNullOrTrimEmpty())
        throw new Exception("O XML da NF-e não foi encontrado");

      // deserealiza o XML e valida o mesmo
      var xml = new System.Xml.XmlDocument();
      // LoadXml throws XmlException on malformed content, so a corrupt payload stops processing of
      // this row.
      xml.LoadXml(strXML);
      if (xml == null || xml.ChildNodes.IsNullOrEmpty())
        throw new Exception("O XML da NF-e não contém os dados necessários: " + strXML);
      // The invoice number is taken from the nNF element of the XML, not from the replication key.
      var nodeNFE = xml.ChildNodes.FindNode("nNF");

      // se não tiver o número da nota, acabou...
      if (!(nodeNFE != null && !nodeNFE.InnerText.IsNullOrTrimEmpty() && nodeNFE.InnerText.ToInt32() > 0))
        return;
      // Processing continues only when nNF is present and parses to a number greater than zero.
      var strNumNFE = nodeNFE.InnerText;

      // procura NFModelo1
      var splited = id.Split('|');
      var criteria = Sessao.CreateCriteria<NFModelo1>();
      criteria.Add(Restrictions.Eq("EmpresaId", splited[0].ToInt32()));
      // Local invoice numbers are stored zero-padded to nine characters, so "123" is compared as
      // "000000123".
      criteria.Add(Restrictions.Eq("NumeroNf", strNumNFE.PadLeft(9, '0')));
      // Several local invoices may share the same company and number, and every one of them
      // receives the new status.
      var nfs = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<NFModelo1>(Sessao, criteria, 3);
      if (nfs.IsNullOrEmpty())
        return;

      // foi processada, atualiza o status PfWin...
      var atualizado = false;
      // STATUS is cast directly to StatusNfPfWin, so the back-office numeric values must match
      // that enum. Field<short> throws if the column is DBNull.
      var statusPfWin = dadosPF.Field<short>("STATUS");
      foreach (var nf in nfs)
      {
        // Entries without a positive Id are skipped.
        if (nf.Id <= 0) continue;

        nf.StatusPFWin = (StatusNfPfWin)statusPfWin;
        Sessao.Update(nf);
        // The flush after the loop runs only when at least one invoice was updated.
        atualizado = true;
      }

      // finaliza...
      if (atualizado)
        Sessao.Flush();
    }

    #endregion NF-e

    #region NF Modelo 1

    /// <summary>
    /// Processa NF_MODELO1 no CaixaRetaguarda
    /// </summary>
    /// <param name="dadosPF">Dados do PFWin</param>
    /// <param name="id">Empresa|NF Model 1 ID</param>
    /// <param name="tipo">Tipo de Operação</param>
    private void processarNFModelo1(DataRow dadosPF, string id, Data.Enum.TiposOperacaoReplicacao tipo)
    {
      // recupera nota fiscal
      var splited = id.Split('|');
      // The id has the form "Empresa|NF_MODELO1_ID".
      var empresaId = splited[0].ToInt32();
      var notaFiscalId = splited[1].ToInt32();
      NFModelo1 notaFiscal = null;
      List<NFModelo1> notasFiscaisEncontradas = null;
      var tentarNovamente = false;
      var tentativa = 0;
      // At most two lookups are made. The retry happens only when the first finds nothing, outside
      // initial replication, and the last cash-system replication was less than 10 seconds ago.
      do
      {
        tentarNovamente = false;
        tentativa++;
        // The second attempt logs and waits 5 seconds first, giving a row that has just arrived
        // time to be processed.
        if (tentativa > 1)
        {
          Util.GerarLog(TiposLog.NotaFiscal, string.Format("Não encontrou NF com chave {0} no CFWin, vai aguardar 5 segundos e tentar novamente", id));
          Thread.Sleep(5000);
        }

        var criteria = Sessao.CreateCriteria<NFModelo1>();
        criteria.Add(Restrictions.Eq("EmpresaId", empresaId));
        criteria.Add(Restrictions.Eq("PFWinId", notaFiscalId));
        // Ordering by Id ascending makes the last element the most recently inserted copy, which
        // the duplicate handling below relies on.
        criteria.AddOrder(Order.Asc("Id"));
        notasFiscaisEncontradas = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<NFModelo1>(Sessao, criteria, 3);

        // se não retornar array ou ele tiver sem registros, vamos validar se esse faltante é muito novo e já chegou dado no CF mas ainda não processado...
        if (notasFiscaisEncontradas.IsNullOrEmpty() && tentativa < 2 && !Replicador.ProcessandoReplicacaoInicial)
        {
          // The stored timestamp is a string, and a missing value or one that fails to parse means
          // no retry.
          var dataReplicacaoMaisRecente = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.DataHoraUltimaReplicacaoCaixaDiferenteDataHoraFirebird);
          if (!dataReplicacaoMaisRecente.IsNullOrTrimEmpty())
          {
            // The exact format "dd/MM/yyyy HH:mm:ss" is required. For example, "05/03/2024
            // 14:00:02" compared with a server time of 14:00:08 gives 6 seconds, which is under 10
            // and causes one retry.
            if (DateTime.TryParseExact(dataReplicacaoMaisRecente, "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out var date))
            {
              // Elapsed time is measured against the database server's clock rather than the local
              // machine's, so both times come from the same source.
              var totalSegundos = Sistema.ObterDataHoraAtualServidorFirebird().Subtract(date).TotalSeconds;
              if (totalSegundos < 10)
                tentarNovamente = true;
            }
          }
        }
      } while (tentarNovamente);

      // se tiver mais de uma, o correto mais ou menos é que a ultima seja a mais recente, a nao ser que alguma tenha venda associada...
      if (!(notasFiscaisEncontradas.IsNullOrEmpty()))
      {
        // The log records how many copies were found and on which attempt, which helps trace
        // duplicates and delays.
        Util.GerarLog(TiposLog.NotaFiscal, string.Format("Encontrou {0} NF(s) com chave {1} no CFWin, na tentativa {2}", notasFiscaisEncontradas.Count, id, tentativa));
        if (notasFiscaisEncontradas.Count > 1)
        {
          // procura se tem venda associada a alguma dela...
          foreach (var nota in notasFiscaisEncontradas)
          {
            // A copy that some Venda references is preferred, because the sale must keep pointing
            // at a live invoice. The first such copy in Id order wins.
            var criteria = Sessao.CreateCriteria<Venda>();
            criteria.Add(Restrictions.Eq("NotaFiscal", nota));
            criteria.SetMaxResults(1);
            var venda = criteria.UniqueResult<Venda>();
            if (venda != null)
            {
              notaFiscal = nota;
              break;
            }
          }

          // Every other copy is marked Excluida so that only one active record remains for this
          // back-office key. Copies already excluded are not updated again.
          if (notaFiscal != null)
          {
            // se encontrou alguma como nota padrão, vamos cancelar todo o resto, pra duplicação não pegar 2 registros com a mesma chave...
            foreach (var nota in notasFiscaisEncontradas.Where(x => x.Id != notaFiscal.Id))
            {
              if (nota.Situacao != SituacoesNotaFiscal.Excluida)
              { // se não tiver excluída ainda, atualiza !
                nota.Situacao = SituacoesNotaFiscal.Excluida;
                Sessao.Update(nota);
              }
            }
          }
          else
          { // se não teve nenhuma com venda, vamos cancelar todas com exceçao da última...
            // With no sale linked, every copy except the highest Id is excluded. For Ids 10, 11
            // and 12, the loop runs for i = 0 and 1, excluding 10 and 11 and keeping 12.
            for (var i = 0; i <= notasFiscaisEncontradas.Count - 2; i++)
            {
              var nota = notasFiscaisEncontradas[i];
              if (nota.Situacao != SituacoesNotaFiscal.Excluida)
              { // se não tiver excluída ainda, atualiza !
                nota.Situacao = SituacoesNotaFiscal.Excluida;
                Sessao.Update(nota);
              }
            }
            notaFiscal = notasFiscaisEncontradas[notasFiscaisEncontradas.Count - 1];
          }
        }
        else
          notaFiscal = notasFiscaisEncontradas[notasFiscaisEncontradas.Count - 1];
      }

      // dados antigos pra fazer operação de recalcula poisção cliente, se modificados
      var notaFiscalExiste = notaFiscal != null;
      // The previous customer is captured before the row is applied, so a change of customer can
      // queue both the old and the new one.
      var idCPFCliente = notaFiscal != null && notaFiscal.Cliente != null ? notaFiscal.Cliente.Id : 0;
      // As with parcels, an update of a missing invoice becomes an insert.
      if (!notaFiscalExiste && tipo == Data.Enum.TiposOperacaoReplicacao.Atualizar)
        tipo = Data.Enum.TiposOperacaoReplicacao.Inserir;

      // Deletar
      if (tipo == Data.Enum.TiposOperacaoReplicacao.Deletar)
      {
        // Deleting a missing invoice is a no-op. Otherwise the invoice is marked Excluida rather
        // than removed.
        if (!notaFiscalExiste)
          return;
        notaFiscal.Situacao = SituacoesNotaFiscal.Excluida;
        Sessao.Update(notaFiscal);
      }
      else
      {
        // insere ou atualiza...
        var atualizado = false;
        notaFiscal = notaFiscal ?? new NFModelo1();
        var clienteId = dadosPF.Field<int?>("PESSOA_ID").GetValueOrDefault();
        // The customer is linked directly by PESSOA_ID as the local Id, with no lookup or
        // on-demand replication, unlike the slip.
        if (clienteId <= 0)
        {
          if (notaFiscal.Cliente != null)
          {
            notaFiscal.Cliente = null;
            atualizado = true;
          }
        }
        else
        { // tem nota...
          if (notaFiscal.Cliente == null || notaFiscal.Cliente.Id != clienteId)
          {
            notaFiscal.Cliente = new Data.Cliente { Id = clienteId };
            atualizado = true;
          }
        }
        var boletoId = dadosPF.Field<int?>("BOLETO_ID").GetValueOrDefault();
        var boletoEmpresaId = dadosPF.Field<int?>("EMPRESA_BOLETO_ID").GetValueOrDefault();
        // Here the slip is linked only when both the slip id and its company are positive, whereas
        // parcels and statements check the slip id alone.
        if (boletoId <= 0 || boletoEmpresaId <= 0)
        {
          if (notaFiscal.Boleto != null)
          {
            notaFiscal.Boleto = null;
            atualizado = true;
          }
        }
        else
        { // se tem boleto..
          if (notaFiscal.Boleto == null || notaFiscal.Boleto.PFWinId != boletoId || notaFiscal.Boleto.EmpresaId != boletoEmpresaId)
          {
            var criteria = Sessao.CreateCriteria<Boleto>();
            criteria.Add(Restrictions.Eq("EmpresaId", boletoEmpresaId));
            criteria.Add(Restrictions.Eq("PFWinId", boletoId));
            var boleto = criteria.UniqueResult<Boleto>();
            if (boleto == null)
            {
              // tenta disparar o replicador e tenta recuperar...
              replicarItemAvulsoDeRetaguardaParaCaixa("BOLETO", string.Format("{0}|{1}", boletoEmpresaId, boletoId));
              // A slip still missing after on-demand replication throws, and the invoice is not
              // saved.
              boleto = criteria.UniqueResult<Boleto>(); if (boleto == null)
                throw new Exception("Não foi encontrado no PFWin o Boleto com ID = " + boletoId + " (EMPRESA " + boletoEmpresaId + ")");
            }
            notaFiscal.Boleto = new Boleto { Id = boleto.Id };
            atualizado = true;
          }
        }

        // Dados genéricos do registro
        notaFiscal.DataVencimento = dadosPF.Field<DateTime?>("DAT_VENCIMENTO").GetValueOrDefault();
        notaFiscal.EmpresaId = dadosPF.Field<int>("EMPRESA_ID");
        notaFiscal.PFWinId = dadosPF.Field<int>("NF_MODELO1_ID");
        notaFiscal.Modelo = dadosPF.Field<string>("MODELO");
        notaFiscal.NumeroNf = dadosPF.Field<string>("NUM_NF");
        notaFiscal.NumeroSerie = dadosPF.Field<string>("NUM_SERIE");
        notaFiscal.CPF_CNPJ_Destinatario = dadosPF.Field<string>("NUM_CPF_CNPJ");
        // SN_NF_AVULSO is compared after trimming and upper-casing, so "s" or " S " also mark the
        // invoice as avulsa, and null means false.
        if (dadosPF.Field<string>("SN_NF_AVULSO") != null && dadosPF.Field<string>("SN_NF_AVULSO").ToUpper().Trim() == "S")
          notaFiscal.NotaAvulsa = true;
        else
          notaFiscal.NotaAvulsa = false;
        // A positive payment receipt takes precedence over the cancellation flag, so an invoice
        // that has a receipt and SN_CANCELADA "S" becomes Contabilizada.
        if (dadosPF.Field<int?>("RECIBO_PAGAMENTO_ID").GetValueOrDefault() > 0)
          notaFiscal.Situacao = SituacoesNotaFiscal.Contabilizada;
        else if (dadosPF.Field<string>("SN_CANCELADA") != null && dadosPF.Field<string>("SN_CANCELADA").ToUpper().Trim() == "S")
          notaFiscal.Situacao = SituacoesNotaFiscal.Cancelada;
        else
          notaFiscal.Situacao = SituacoesNotaFiscal.Normal;
        // A null VAL_TOTAL is stored as 0.
        notaFiscal.Valor = (double)dadosPF.Field<decimal?>("VAL_TOTAL").GetValueOrDefault();

        if (!notaFiscalExiste)
          Sessao.Save(notaFiscal);
        else
          Sessao.Update(notaFiscal);
      }

      // Pending changes are written before the customer queue is updated.
      Sessao.Flush();

      // verifica se precisa recalcular posi de credito do cliente pq fez alteração...
      if (!Replicador.ProcessandoReplicacaoInicial)
      {
        // The current customer is queued even when unchanged, since the invoice's value or
        // situation may have changed.
        if (notaFiscal.Cliente != null && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(notaFiscal.Cliente.Id))
          Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(notaFiscal.Cliente.Id);
        // The former customer is added only when the invoice now has no customer or a different
        // one, and only once.
        if (idCPFCliente > 0 && (notaFiscal.Cliente == null || idCPFCliente != notaFiscal.Cliente.Id) && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(idCPFCliente))
          Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(idCPFCliente);
      }
    }

    #endregion NF Modelo 1

    #region Extrato

    /// <summary>
    /// Processa EXTRATO no CaixaRetaguarda
    /// </summary>
    /// <param name="dadosPF"></param>
    /// <param name="id"></param>
    /// <param name="tipo"></param>
    private void processarExtrato(DataRow dadosPF, string id, Data.Enum.TiposOperacaoReplicacao tipo)
    {
      // The id has the form "Empresa|EXTRATO_ID"; for "3|88" the match is on EmpresaId 3 and
      // PFWinId 88.
      var criteria = Sessao.CreateCriteria<Extrato>();
      var splited = id.Split('|');
      criteria.Add(Restrictions.Eq("EmpresaId", splited[0].ToInt32()));
      criteria.Add(Restrictions.Eq("PFWinId", splited[1].ToInt32()));
      var extratoSalvo = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Extrato>(Sessao, criteria, 3);
      var extratoExiste = extratoSalvo != null;

      // recupera dados anteriores (se tiver)
      var idCPFCliente = extratoSalvo != null && extratoSalvo.Cliente != null ? extratoSalvo.Cliente.Id : 0;
      // An update of a missing statement becomes an insert.
      if (!extratoExiste && tipo == Data.Enum.TiposOperacaoReplicacao.Atualizar)
        tipo = Data.Enum.TiposOperacaoReplicacao.Inserir;

      // Deletar
      if (tipo == Data.Enum.TiposOperacaoReplicacao.Deletar)
      {
        if (!extratoExiste)
          return;
        // Deletion is a status change to Cancelada, and the customer captured above is still
        // queued after the flush.
        extratoSalvo.Situacao = SituacoesNotaPrazo.Cancelada;
        Sessao.Update(extratoSalvo);
      }
      else
      {
        // insere ou atualiza...
        var atualizado = false;
        extratoSalvo = extratoSalvo ?? new Extrato();
        // The customer is linked by PESSOA_ID as the local Id without a lookup, and zero or null
        // removes the link.
        var clienteId = dadosPF.Field<int?>("PESSOA_ID").GetValueOrDefault();
        if (clienteId <= 0)
        {
          if (extratoSalvo.Cliente != null)
          {
            extratoSalvo.Cliente = null;
            atualizado = true;
          }
        }
        else
        {
          if (extratoSalvo.Cliente == null || extratoSalvo.Cliente.Id != clienteId)
          {
            extratoSalvo.Cliente = new Data.Cliente { Id = clienteId };
            atualizado = true;
          }
        }

        // Boleto
        var boletoId = dadosPF.Field<int?>("BOLETO_ID").GetValueOrDefault();
        // Only BOLETO_ID decides whether a slip is linked; EMPRESA_BOLETO_ID is read only when
        // that id is positive.
        if (boletoId <= 0)
        {
          if (extratoSalvo.Boleto != null)
          {
            extratoSalvo.Boleto = null;
            atualizado = true;
          }
        }
        else
        {
          var boletoEmpresaId = dadosPF.Field<int?>("EMPRESA_BOLETO_ID").GetValueOrDefault();
          if (extratoSalvo.Boleto == null || extratoSalvo.Boleto.PFWinId != boletoId || extratoSalvo.Boleto.EmpresaId != boletoEmpresaId)
          {
            criteria = Sessao.CreateCriteria<Boleto>();
            criteria.Add(Restrictions.Eq("EmpresaId", boletoEmpresaId));
            criteria.Add(Restrictions.Eq("PFWinId", boletoId));
            var boleto = criteria.UniqueResult<Boleto>();
            if (boleto == null)
            {
              // tenta disparar o replicador e tenta recuperar...
              replicarItemAvulsoDeRetaguardaParaCaixa("BOLETO", string.Format("{0}|{1}", boletoEmpresaId, boletoId));
              // The same criteria is executed again after on-demand replication, and if the slip
              // is still missing the exception leaves the statement unsaved.
              boleto = criteria.UniqueResult<Boleto>();
              if (boleto == null)
                throw new Exception("Não foi encontrado no PFWin o Boleto com ID = " + boletoId + " (EMPRESA " + boletoEmpresaId + ")");
            }
            extratoSalvo.Boleto = new Boleto { Id = boleto.Id };
            atualizado = true;
          }
        }

        // Dados genéricos do registro
        extratoSalvo.DataVencimento = dadosPF.Field<DateTime?>("DAT_VENCIMENTO").GetValueOrDefault();
        extratoSalvo.EmpresaId = dadosPF.Field<int>("EMPRESA_ID");
        // Field<int> throws on DBNull, so EMPRESA_ID and EXTRATO_ID must be present in the row.
        extratoSalvo.PFWinId = dadosPF.Field<int>("EXTRATO_ID");
        // A positive RECIBO_PAGAMENTO_ID marks the statement as Liquidada; otherwise it is set to
        // Aberta.
        extratoSalvo.Situacao = dadosPF.Field<int?>("RECIBO_PAGAMENTO_ID").GetValueOrDefault() > 0 ? SituacoesNotaPrazo.Liquidada : SituacoesNotaPrazo.Aberta;
        extratoSalvo.Valor = (double)dadosPF.Field<decimal?>("VAL_TOTAL").GetValueOrDefault();

        if (!extratoExiste)
          Sessao.Save(extratoSalvo);
        else
          Sessao.Update(extratoSalvo);
      }

      // The flush runs for inserts, updates and deletes alike, before customers are queued.
      Sessao.Flush();

      // verifica se precisa recalcular posi de credito do cliente pq fez alteração...
      if (!Replicador.ProcessandoReplicacaoInicial)
      {
        // The current customer is always queued when present, outside initial replication.
        if (extratoSalvo.Cliente != null && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(extratoSalvo.Cliente.Id))
          Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(extratoSalvo.Cliente.Id);
        // The former customer is queued only when it differs from the current one, or when there
        // is no current customer.
        if (idCPFCliente > 0 && (extratoSalvo.Cliente == null || idCPFCliente != extratoSalvo.Cliente.Id) && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(idCPFCliente))
          Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(idCPFCliente);
      }
    }

    #endregion Extrato

  }

}
