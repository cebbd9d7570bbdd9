/*
 * Maps Funcionario as a subclass identified by its discriminator value, keeping the employee-only
 * fields in a separate FUNCIONARIO table joined on PESSOA_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class FuncionarioMap : SubclassMap<Funcionario>
    {
        public FuncionarioMap()
        {
            DiscriminatorValue((int)Enum.ClassesPessoa.Funcionario);
            // Loading or saving a Funcionario reads or writes both the parent row and the joined
            // FUNCIONARIO row that shares its id.
            this.Join("FUNCIONARIO", j =>
            {
                j.KeyColumn("PESSOA_ID");
                j.Map(x => x.DataAdmissao, "DAT_ADMISSAO");
                j.Map(x => x.DataSaida, "DAT_SAIDA");
                j.Map(x => x.Cargo, "CARGO").Length(20);
                j.Map(x => x.Funcao, "FUNCAO").Length(20);
                j.Map(x => x.SenhaVenda, "SENHA_VENDA").Length(4);
                j.Map(x => x.Turno, "TURNO_ID");
                j.Map(x => x.NumeroPDVTransferencia, "PDV_ID_TRANSF");
                j.Map(x => x.NivelAcesso, "NIVEL_ACESSO").Length(1);
            });
        }    
    }
}
