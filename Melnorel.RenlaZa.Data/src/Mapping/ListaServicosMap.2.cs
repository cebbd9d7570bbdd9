/*
 * Maps the ListaServicos entity onto the LISTA_SERVICOS table with FluentNHibernate, using a key
 * that the caller assigns.
 */
#region using

using FluentNHibernate.Mapping;

#endregion using

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Entidade LISTA_SERVICOS, Mapeado na tabela: LISTA_SERVICOS
    /// </summary>
    public class ListaServicosMap : ClassMap<ListaServicos>
    {
        public ListaServicosMap()
        {
            Table("LISTA_SERVICOS");

            // NHibernate never generates this key, so the caller must set Id before saving; an Id
            // of 0 tells NHibernate the object is not yet saved.
            Id(x => x.Id, "LISTA_SERVICOS_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Codigo, "CODIGO").Length(10);
            Map(x => x.Descricao, "DESCRICAO").Length(600);
        }
    }
}
