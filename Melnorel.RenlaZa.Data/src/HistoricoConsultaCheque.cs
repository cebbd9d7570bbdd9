/*
 * Records one cheque check made at a point-of-sale terminal and turns its internal result type and
 * the two external-service flags into a short result label. Equality and hashing are by value.
 * Both reflect over the public properties of primitive, String, DateTime or TimeSpan type. Id, the
 * dates, the flags, the numeric result code and the derived label therefore take part, while
 * Funcionario does not.
 */
namespace Melnorel.RenlaZa.Data {
    using System;
    using System.Linq;
    public class HistoricoConsultaCheque {
        public virtual int Id { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual int Turno { get; set; }
        public virtual short NumeroPDV { get; set; }
        public virtual DateTime DataHoraConsulta { get; set; }
        public virtual String CPF_CNPJ_Consultado { get; set; }
        public virtual Funcionario Funcionario { get; set; }
        public virtual String MensagensResultado { get; set; }
        public virtual Melnorel.RenlaZa.Data.Enum.TiposResultadoConsultaCheque TipoResultadoConsultaInterna { get; set; }

        /// <summary>
        /// Int16 view of TipoResultadoConsultaInterna. Enum types are not primitive, so this twin
        /// is what brings the result type into Equals and GetHashCode. The setter casts without a
        /// range check, so a number outside the enum is kept as it is.
        /// </summary>
        public virtual Int16 TipoResultadoConsultaInternaNumerico {
            get { return (Int16)this.TipoResultadoConsultaInterna; }
            set { this.TipoResultadoConsultaInterna = (Melnorel.RenlaZa.Data.Enum.TiposResultadoConsultaCheque)value; }
        }
        public virtual Boolean ConsultaServicoExternoRetornouOcorrencia { get; set; }
        public virtual Boolean OcorreuErroConsultaServicoExterno { get; set; }

        #region Sobrescritas & Derivados
        public virtual String DescricaoResultado {
            get {
                // The order of checks matters because an occurrence wins over an error. External
                // occurrence plus error flag gives "CONSTA". No occurrence, error flag set and
                // internal NadaConsta gives "ERRO". Alerta is shown as "NADA CONSTA", and any
                // other internal type without flags yields an empty string.
                if (this.ConsultaServicoExternoRetornouOcorrencia || this.TipoResultadoConsultaInterna == Melnorel.RenlaZa.Data.Enum.TiposResultadoConsultaCheque.ConstaOcorrencia)
                    return "CONSTA";
                else if (this.OcorreuErroConsultaServicoExterno)
                    return "ERRO";
                else if (this.TipoResultadoConsultaInterna == Melnorel.RenlaZa.Data.Enum.TiposResultadoConsultaCheque.NadaConsta
                            || this.TipoResultadoConsultaInterna == Melnorel.RenlaZa.Data.Enum.TiposResultadoConsultaCheque.Alerta)
                    return "NADA CONSTA";
                else
                    return String.Empty;
            }
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(obj, this))
                return true;

            if (obj == null || obj.GetType() != this.GetType())
                return false;

            // Equality needs only the same property set, in any order. GetHashCode sorts this same
            // set, so equal objects build the same text.
            var properties = GetType().GetProperties()
                                      .Cast<System.Reflection.PropertyInfo>()
                                      .Where(p => p.PropertyType.IsPrimitive ||
                                      new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in properties) {
                var v1 = property.GetValue(this, null);
                var v2 = property.GetValue(obj, null);

                if (v1 != null && v2 != null) {
                    if (!v1.Equals(v2)) {
                        return false;
                    }
                } 
                else if (v1 == null && v2 != null || v1 != null && v2 == null) {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode() {
            // pegando apenas as propriedades que usaremos para hash
            var properties = GetType().GetProperties()
                                          .Cast<System.Reflection.PropertyInfo>()
                                          .Where(p => p.PropertyType.IsPrimitive ||
                                          new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                          .OrderBy(p => p.Name); // garantir ordem do hash

            // montando string fixa com placeholders e valores
            String fixedString = String.Empty;
            object[] propertyValues = new object[properties.Count()];
            for (int i = 0; i < properties.Count(); i++) {
                // placeholder
                fixedString += "{" + i + "}|";

                // obtendo valor da propriedade
                propertyValues[i] = properties.ElementAt(i).GetValue(this, null);
            }

            // A null value formats as empty text, so a null MensagensResultado hashes like an
            // empty one even though Equals tells the two apart.
            return String.Format(fixedString, propertyValues).GetHashCode();
        }
        #endregion
    }
}
