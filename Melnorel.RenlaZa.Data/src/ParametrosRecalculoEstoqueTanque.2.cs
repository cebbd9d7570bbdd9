using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe utilizada para passar os parâmetros necessários ao recalcula de estoque dos tanques, tal rotina é realizada na classe de negócio ControladorMovimento, mas 
    /// os parâmetros precisam ser passados de outros locais devido a acessibilidade das classes de negócio
    /// </summary>
    public class ParametrosRecalculoEstoqueTanque
    {

        /// <summary>
        /// Data do movimento.
        /// </summary>
        public System.DateTime DataMovimento { get; set; }
		
        /// <summary>
        /// Turno do movimento.
        /// </summary>
        public short Turno { get; set; }

        /// <summary>
        /// Tanque que terá a sua abertura de estoque recalculada. 
        /// </summary>
        public Tanque Tanque { get; set; }

        /// <summary>
        /// O motivo que quem chamou o método de recalculo de estoque informa, por padrão recebe o valor Padrão.
        /// </summary>
        public TiposMotivoRecalculoEstoqueTanque Motivo { get; set; }

    }
}
