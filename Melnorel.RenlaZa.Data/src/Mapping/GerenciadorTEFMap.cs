/*
 * Maps TEF manager settings: description, Bandeira, communication type, request and response
 * folders, executable path and display name, with ids set by the caller.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class GerenciadorTEFMap : ClassMap<GerenciadorTEF>
    {
        public GerenciadorTEFMap()
        {
            this.Table("GERENCIADOR_TEF");
            // Unlike the other Id mappings in these files, this one declares no UnsavedValue, so
            // the rule the other maps set, where an Id of 0 means new, does not apply here.
            Id(x => x.Id, "GERENCIADOR_TEF_ID").GeneratedBy.Assigned();
            this.Map(x => x.Descricao, "DESCRICAO").Length(20).Not.Nullable();
            this.Map(x => x.Bandeira, "BANDEIRA").Length(40);
            this.Map(x => x.TipoComunicacaoTEFNumerico, "TIPO_COMUNICACAO");
            this.Map(x => x.PastaRequisicao, "PASTA_REQ").Length(50);
            this.Map(x => x.PastaResposta, "PASTA_RESP").Length(50);
            this.Map(x => x.Executavel, "EXECUTAVEL").Length(100);
            this.Map(x => x.IdGerenciadorUtilizado, "GERENCIADOR_UTILIZADO_ID");
            this.Map(x => x.NomeApresentacao, "NOME_APRESENTACAO").Length(40);
        }
    }
}
