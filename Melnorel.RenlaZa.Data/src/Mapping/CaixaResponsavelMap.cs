/*
 * Maps CaixaResponsavel to CAIXA_RESPONSAVEL, linking a Funcionario to a Caixa with an entry time.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CaixaResponsavelMap : ClassMap<CaixaResponsavel>
    {
        public CaixaResponsavelMap()
        {
            this.Table("CAIXA_RESPONSAVEL");

            this.Id(x => x.Id, "CAIXA_RESPONSAVEL_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_CAIXA_RESPONSAVEL_ID");
            this.Map(x => x.DataHoraEntradaCPU, "DAT_HORA_ENTRADA");
            // This reference writes CAIXA_ID, the column read by Caixa's inverse ResponsaveisCaixa
            // set, so it must be set.
            this.References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_CAIXA_RESP_CAIXA");
            this.References(x => x.Funcionario, "FUNCIONARIO_ID").ForeignKey("FK_CAIXA_RESP_FUNC");
        }
    }
}
