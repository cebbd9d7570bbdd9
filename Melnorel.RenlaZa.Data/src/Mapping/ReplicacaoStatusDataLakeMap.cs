/*
 * Maps ReplicacaoStatusDataLake to REPLICACAO_STATUS_DATALAKE. It holds replication progress
 * markers: the last ids replicated and still to replicate for the cashier queue, sale history and
 * daily stock history. It also holds completion flags for the company, product, customer and
 * employee initial loads, and the last id queued during each initial load.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ReplicacaoStatusDataLakeMap : ClassMap<ReplicacaoStatusDataLake>
    {
        public ReplicacaoStatusDataLakeMap()
        {
            Table("REPLICACAO_STATUS_DATALAKE");      
  
            // The id is caller-assigned. An Id of 0 tells NHibernate the row has not been saved
            // yet.
            Id (x => x.Id, "REPLICACAO_STATUS_DATALAKE_ID").GeneratedBy.Assigned().UnsavedValue(0);      
       
            Map(x => x.UltimoIdReplicadoFilaComumCaixa, "ULTIMO_ID_REPLICADO_FILA_CX");
            
            // Sale history and daily stock history each keep two ids in separate columns: one for
            // the last replicated and one for the last to replicate.
            Map(x => x.IdUltimaVendaHistoricoReplicada, "ID_ULT_VENDA_HIST_REPLICADA");
            
            Map(x => x.IdUltimaVendaHistoricoAReplicar, "ID_ULT_VENDA_HIST_A_REPLICAR");
            
            Map(x => x.IdUltimoEstoqueDiarioHistoricoReplicado, "ID_ULT_ESTOQ_HIST_REPLICADO");
            
            Map(x => x.IdUltimoEstoqueDiarioHistoricoAReplicar, "ID_ULT_ESTOQ_HIST_A_REPLICAR");
            
            Map(x => x.CargaInicialEmpresaConcluida, "CARGA_INICIAL_EMPR_CONCLUIDA");
            
            Map(x => x.CargaInicialProdutosConcluida, "CARGA_INICIAL_PROD_CONCLUIDA");
            
            Map(x => x.CargaInicialClientesConcluida, "CARGA_INICIAL_CLI_CONCLUIDA");
            
            Map(x => x.CargaInicialFuncionariosConcluida, "CARGA_INICIAL_FUNC_CONCLUIDA");
            
            // These three ids record the last product, customer and employee queued during the
            // initial load. They are kept apart from the completion flags above.
            Map(x => x.IdUltimoProdutoEnvioEnfileirado_CargaInicial, "ID_ULT_PRODUTO_CARGA_INICIAL");
            
            Map(x => x.IdUltimoClienteEnvioEnfileirado_CargaInicial, "ID_ULT_CLIENTE_CARGA_INICIAL");
            
            Map(x => x.IdUltimoFuncionarioEnvioEnfileirado_CargaInicial, "ID_ULT_FUNC_CARGA_INICIAL");
         
        }
    }
}
