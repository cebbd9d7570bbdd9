/*
 * Maps Tanque to TANQUE: a caller-assigned key, automation code, specific-reading flag, ballast,
 * and installation and deactivation date/shift pairs. It also links each tank to its coverage,
 * fuel, tank type and product rows.
 */
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate da classe Tanque
    /// </summary>
    public class TanqueMap : ClassMap<Tanque>
    {
        /// <summary>
        /// Construtor do Mapping
        /// </summary> 
        public TanqueMap()
        {
            Table("TANQUE");
            // The caller supplies the id; 0 marks a tank not yet saved.
            Id(x => x.Id, "TANQUE_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.CodigoAutomacao, "COD_AUTOMACAO").Length(2);
            // The flag is required, so NHibernate rejects a null value before the insert is sent.
            Map(x => x.LeituraEspecifica, "SN_LEITURA_ESPECIFICA").Not.Nullable();
            Map(x => x.Lastro, "LASTRO");
            Map(x => x.DataInstalacao, "DATA_INSTALACAO");
            Map(x => x.TurnoInstalacao, "TURNO_INSTALACAO");
            Map(x => x.DataDesativacao, "DATA_DESATIVACAO");
            Map(x => x.TurnoDesativacao, "TURNO_DESATIVACAO");

            // Each reference loads the related row through its id column. No cascade is set, so
            // coverage, fuel, type and product rows must already be persisted when a tank is
            // flushed.
            References(x => x.Cobertura, "COBERTURA_ID").ForeignKey("FK_TANQUE_COBERTURA");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_TANQUE_COMBUSTIVEL");
            References(x => x.Tipo, "TIPO_TANQUE_ID").ForeignKey("FK_TANQUE_TIPO_TANQUE");
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_TANQUE_PRODUTO");

        }
    }
}
