/*
 * Maps Boleto to BOLETO: due date, amount, EmpresaId and PFWinId values, the SN_AVULSO flag, the
 * Cliente reference and a numeric situation.
 */
using System;
using System.Linq;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class BoletoMap : ClassMap<Boleto>
    {
        public BoletoMap()
        {
            this.Table("BOLETO");

            this.Id(x => x.Id, "BOLETO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_BOLETO_ID");
            this.Map(x => x.DataVencimento, "DAT_VENCIMENTO");
            this.Map(x => x.Valor, "VALOR");
            this.Map(x => x.EmpresaId, "EMPRESA_ID");
            this.Map(x => x.PFWinId, "PFWIN_ID");
            this.Map(x => x.Avulso, "SN_AVULSO");
            // CLIENTE_ID and SITUACAO both name IDX_BOL_CLIENTE_SITUACAO, so generated schema gets
            // one composite index on client, then situation.
            this.References(x => x.Cliente, "CLIENTE_ID").ForeignKey("FK_BOLETO_CLIENTE").Index("IDX_BOL_CLIENTE_SITUACAO");
            this.Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_BOL_CLIENTE_SITUACAO");
        }
    }
}
