/*
 * Looks up a second-level product category by id through the shared session, then either deletes
 * it or creates or overwrites it from a replicated data row, depending on the operation type. The
 * session is flushed at the end so the change is written at once. The parent category and print
 * queue are attached as objects carrying only their ids.
 */
#region Using Directives

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Data;
using System.Data.SqlClient;
using NHibernate;
using NHibernate.Criterion;

#endregion

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    { 
        #region [ Métodos ]
        private void processarProdutoNivel2(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            //- Identifica se está inserindo
            ICriteria existe = Sessao.CreateCriteria(typeof(ProdutoNivel2))               
                .Add(Restrictions.IdEq(id));
            // UniqueResult gives null when no record has this id, which is what marks the
            // operation as an insert.
            var produtoNivel2 = existe.UniqueResult<ProdutoNivel2>();
            var existeItem = produtoNivel2 != null;
            registrarAviso("PRODUTO_NIVEL2_ID", existeItem, tipo, id);

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                // A delete for an id that is not stored changes nothing apart from the final
                // flush.
                if (existeItem)
                    Sessao.Delete(produtoNivel2);
            }
            else
            {
                // Reusing the loaded instance means the update applies to the object the session
                // already tracks.
                produtoNivel2 = produtoNivel2 ?? new ProdutoNivel2();
                produtoNivel2.Id = Replicador.Field<int>(dadosPF, "PRODUTO_NIVEL2_ID");
                produtoNivel2.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                // A null column or any value other than 1 gives false, so 2 also leaves the flag
                // off.
                produtoNivel2.ExigirLeituraCodigoBarrasNaVenda = Replicador.Field<short?>(dadosPF, "EXIGIR_LEITURA_COD_BARRAS").GetValueOrDefault() == 1;
                produtoNivel2.BloquearVendaComCartaoCredito = Replicador.Field<short?>(dadosPF, "BLOQUEAR_VENDA_CARTAO_CRED_PDV").GetValueOrDefault() == 1;
                produtoNivel2.BloquearVendaComCartaoDebito = Replicador.Field<short?>(dadosPF, "BLOQUEAR_VENDA_CARTAO_DEB_PDV").GetValueOrDefault() == 1;
                produtoNivel2.BloquearVendaComCartaoParcelado = Replicador.Field<short?>(dadosPF, "BLOQUEAR_VENDA_CARTAO_PARCELADA").GetValueOrDefault() == 1;
                produtoNivel2.ProdutoNivel1 = new ProdutoNivel1() { Id = Replicador.Field<int>(dadosPF, "PRODUTO_NIVEL1_ID") };
                produtoNivel2.IdContaContabilCreditoRevenda = Replicador.Field<int?>(dadosPF, "CONTA_ID_CREDITO_REVENDA");
                produtoNivel2.IdContaContabilCreditoConsumo = Replicador.Field<int?>(dadosPF, "CONTA_ID_CREDITO_CONSUMO");
                produtoNivel2.IdContaContabilCreditoAtivo = Replicador.Field<int?>(dadosPF, "CONTA_ID_CREDITO_ATIVO");
                produtoNivel2.IdContaContabilCreditoCestaBasica = Replicador.Field<int?>(dadosPF, "CONTA_ID_CREDITO_CESTA");
                // A null, zero or negative id clears the queue; for example, null becomes 0 and so
                // null is stored.
                var idFila = Replicador.Field<int?>(dadosPF, "FILA_PRODUCAO_ID").GetValueOrDefault();
                if (idFila <= 0) produtoNivel2.FilaImpressao = null;
                else produtoNivel2.FilaImpressao = new Data.FilaImpressao() { Id = idFila };

                // existeItem was computed before any new instance was made, so it still reflects
                // the lookup.
                if (!existeItem)
                    Sessao.Save(produtoNivel2);
                else
                    Sessao.Update(produtoNivel2);
            }
            Sessao.Flush();
        }
        #endregion
    }
}
