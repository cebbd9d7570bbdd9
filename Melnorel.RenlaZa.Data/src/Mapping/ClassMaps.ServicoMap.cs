/*
 * Stores Servico in SERVICO with caller-assigned ids: description, commission, cash, term and
 * promotional prices, tax and ISSQN data, an active column, TEF ticket codes, and links to
 * ServicoNivel1 and ListaServicos.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ServicoMap : ClassMap<Servico>
    {
        public ServicoMap()
        {
            Table("SERVICO");

            // Assigned means NHibernate never generates the key; the caller sets Id, and 0 marks
            // an unsaved record.
            Id(x => x.Id, "SERVICO_ID").UnsavedValue(0).GeneratedBy.Assigned();

            Map(x => x.Descricao, "DESCRICAO").Length(30).Not.Nullable();
            
            Map(x => x.ValorComissao, "VAL_COMISSAO");

            Map(x => x.PercentualComissao, "PER_COMISSAO");

            Map(x => x.PrecoVendaVista, "PRC_VEN_VISTA");

            Map(x => x.PrecoVendaPrazo, "PRC_VEN_PRAZO");
            
            // The tax type, CST PIS/COFINS and ISSQN nature are stored through their numeric
            // properties.
            Map(x => x.TipoTributacaoNumerico, "TIPO_TRIBUTACAO");

            Map(x => x.PercentualISSQN, "PER_ISSQN");

            Map(x => x.PrecoVendaPromocao, "PRC_VEN_PROMOCAO");

            // Not.Nullable here and on Descricao makes the generated columns NOT NULL.
            Map(x => x.Ativo, "SN_ATIVO").Not.Nullable();
            
            Map(x => x.CodigoTicketTefDedicado, "COD_TICKET_TEF");

            Map(x => x.CodigoTicketTefDiscado, "COD_TICKETCAR").Length(5);

            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

            Map(x => x.CSTPisCofinsNumerica, "CST_PIS_COFINS");

            Map(x => x.CodigoNBS, "CODIGO_NBS").Length(9);

            Map(x => x.CNAE, "CODIGO_CNAE").Length(10);

            Map(x => x.NaturezaOperacaoISSQNNumerico, "NATUREZA_OPERACAO_ISSQN");

            References(x => x.ServicoNivel1, "SERVICO_NIVEL1_ID").ForeignKey("FK_SERVICO_SERVICO_NIVEL1");

            References(x => x.ListaServicos, "LISTA_SERVICOS_ID").ForeignKey("FK_SERVICO_LISTA_SERVICOS");
        }
    }
}
