/*
 * Maps NFe as the subclass with discriminator value 2, keeping its fields in the NF_E table joined
 * through DOCUMENTO_FISCAL_ID; unlike the NFCe and NFSe mappings, it declares no indexes.
 */
using System.Linq;
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class NFeMap : SubclassMap<NFe>
    {

        public NFeMap()
        {
            this.DiscriminatorValue(2);

            this.Join("NF_E", j =>
            {
                j.KeyColumn("DOCUMENTO_FISCAL_ID");

                j.Map(x => x.ChaveAcesso, "CHAVE_ACESSO").Length(44);
                j.Map(x => x.DataHoraAutenticacao, "DAT_HORA_AUTENTIC");
                j.Map(x => x.Numero, "NUMERO");
                j.Map(x => x.ProtocoloAutorizacao, "PROTOCOLO").Length(15);
                j.Map(x => x.Serie, "SERIE").Length(5);

                // This many-to-one is stored in NF_E's NF_MODELO1_ID column, with the constraint
                // named FK_DOCUMENTO_FISCAL_NF_MOD1 in generated schemas.
                j.References(x => x.NotaFiscal, "NF_MODELO1_ID").ForeignKey("FK_DOCUMENTO_FISCAL_NF_MOD1");
            });
        }
    }
}
