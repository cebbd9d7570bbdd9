/*
 * Maps MaquinaCartao onto MAQUINA_CARTAO with a caller-assigned key, terminal and descriptive
 * columns, and a many-to-one link to RedeAdministradoraCartao.
 */
#region using

using FluentNHibernate.Mapping;

#endregion

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class MaquinaCartaoMap : ClassMap<MaquinaCartao>
    {
        public MaquinaCartaoMap()
        {
            Table("MAQUINA_CARTAO");

            Id(x => x.Id, "MAQUINA_CARTAO_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Descricao, "DESCRICAO").Length(40);
            // GerenciadorTEFId and PDV are plain value columns rather than References, so
            // NHibernate loads no related entity and declares no foreign key for them.
            Map(x => x.GerenciadorTEFId, "GERENCIADOR_TEF_ID");
            Map(x => x.PDV, "PDV_ID");
            Map(x => x.NumeroTerminal, "NUMERO_TERMINAL").Length(20);
            Map(x => x.Ativo, "SN_ATIVO");
            Map(x => x.CodigoEstabelecimento, "CODIGO_ESTABELECIMENTO").Length(20);
            Map(x => x.SerialPOS, "SERIAL_POS").Length(30);

            // REDE_ADMINISTRADORA_CARTAO_ID is the only column in this map that gets a named
            // foreign-key constraint.
            References(x => x.RedeAdministradoraCartao, "REDE_ADMINISTRADORA_CARTAO_ID").
                ForeignKey("FK_MAQUINA_CARTAO_REDE_ADMIN");
        }
    }
}
