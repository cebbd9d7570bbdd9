/*
 * Holds an automated tank reading for a Tanque. Equality is not overridden, so instances compare
 * by reference.
 */
namespace Melnorel.RenlaZa.Data
{
    public class MedicaoTanque
    {
        public virtual int Id { get; set; }

        public virtual string CodigoAutomacaoTanque { get; set; }

        public virtual double VolumeAtual { get; set; }

        public virtual double VolumeComplementar { get; set; }

        public virtual Tanque Tanque { get; set; }
    }
}
