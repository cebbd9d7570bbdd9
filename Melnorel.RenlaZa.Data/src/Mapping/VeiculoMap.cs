/*
 * Maps vehicles to VEICULO, keyed by the plate itself. Each row holds the state, make, year, fleet
 * number, last odometer reading, an operator message and inclusion and change dates. A vehicle
 * also has an owning Pessoa and two child sets keyed by PLACA.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class VeiculoMap : ClassMap<Veiculo>
    {

        public VeiculoMap()
        {
            Table("VEICULO");

            // The plate is the key and must be assigned by the caller. It is limited to 7
            // characters, and the same value appears as PLACA in the child tables.
            Id(x => x.Placa, "PLACA")
                .Length(7)
                .GeneratedBy.Assigned();

            Map(x => x.UF, "UF")
                .Length(2);

            Map(x => x.Marca, "MARCA")
                .Length(20);

            Map(x => x.Ano, "ANO");

            Map(x => x.NumeroFrota, "NUM_FROTA")
                .Length(7);

            Map(x => x.UltimaKilometragem, "ULTIMO_KM");

            Map(x => x.MensagemOperador, "MENSAGEM_OPERADOR")
                .CustomType("StringClob")
                .Length(1073741823);

            Map(x => x.DataIncluido, "DAT_INCLUIDO");

            Map(x => x.DataAlterado, "DAT_ALTERADO");

           
            References(x => x.Pessoa, "PESSOA_ID")
                .ForeignKey("FK_VEICULO_PESSOA");

            // This set is not inverse, so NHibernate also writes PLACA on child rows when it
            // changes, in addition to any many-to-one mapping on the child side. No cascade is set
            // here.
            HasMany(x => x.Parametros)
                .KeyColumn("PLACA")
                .AsSet();

            HasMany(x => x.TiposCombustiveis)
                .KeyColumn("PLACA")
                .AsSet();
        }
     }
}
