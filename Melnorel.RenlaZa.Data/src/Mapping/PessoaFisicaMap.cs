/*
 * Maps the individual-person row in PESSOA_PF, which shares its primary key with a PESSOA row. The
 * id is copied from the linked Pessoa through the one-to-one.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PessoaFisicaMap : ClassMap<PessoaFisica>
    {
        public PessoaFisicaMap()
        {
            Table("PESSOA_PF");

            //Chaves:
            Id(x => x.Id, "PESSOA_ID").UnsavedValue(0).GeneratedBy.Foreign("Pessoa");

            //Propriedades
            Map(x => x.Sexo, "SEXO").Length(1);
            Map(x => x.Foto, "FOTO").CustomType("BinaryBlob");
            Map(x => x.DataNascimento, "DAT_NASCIMENTO");

            //Relacionamentos
            HasOne(x => x.Pessoa);
        }
    }
}
