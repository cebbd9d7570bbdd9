using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Criado para atender work-ticket 8726 para gerar arquivos paf-ecf FUNCAO E_1 do parceiro
    /// Persistência dos totalizadores parciais para cada reducaoz
    /// </summary>
    public class TotalizadorParcialReducaoZ
    {
        public virtual int Id { get; set; }

        /// <summary>
        /// Reducao Z onde pertence
        /// </summary>
        public virtual ReducaoZ ReducaoZ { get; set; }

        /// <summary>
        /// Tipo totalizador parcial é T ou N
        /// </summary>
        public virtual TiposTotalizadorParcialReducaoZ TipoTotalizador { get; set; }
        /// <summary>
        /// Numeric view of TipoTotalizador stored by the mapping; any short is cast into the enum
        /// without range checking.
        /// </summary>
        public virtual short TipoTotalizadorNumerico
        {
            get
            {
                return (short)TipoTotalizador;
            }

            set
            {
                TipoTotalizador = (TiposTotalizadorParcialReducaoZ)value;
            }
        }

        /// <summary>
        /// Número indice da forma de pagamento e não o novo número da ECF para impressora 0xF7-2
        /// </summary>
        public virtual short IndiceECF { get; set; }

        /// <summary>
        /// Valor da linha/cupom correspondente a operação
        /// </summary>
        public virtual double BaseCalculo { get; set; }

        /// <summary>
        /// Percentual da forma de pagamento
        /// </summary>
        public virtual double Percentual { get; set; }

        /// <summary>
        /// Valor da forma de pagamento
        /// </summary>
        public virtual double ValorTotalizador { get; set; }

        public virtual string CodigoFisco { get; set; }
        public virtual int HashCodePAFECF { get; set; }

        /// <summary>
        /// Data do movimento da Reducao Z
        /// </summary>
        public virtual DateTime DataMovimento 
        { 
            get
            {
                if (this.ReducaoZ != null)
                    return this.ReducaoZ.DataMovimento;
                else
                    return DateTime.MinValue;
            }
        }

        /// <summary>
        /// ECF da Reducao Z
        /// </summary>
        public virtual ECF ECF
        {
            get
            {
                if (this.ReducaoZ != null)
                    return this.ReducaoZ.ECF;
                else
                    return null;
            }
        }

        /// <summary>
        /// Compares primitive, string and DateTime properties by reflection, so DataMovimento is
        /// included and read through ReducaoZ, while ReducaoZ, ECF and the enum TipoTotalizador are
        /// not compared directly.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return (true);
            else if (obj == null || obj.GetType() != GetType())
                return (false);
            
            // The double fields compare with exact equality, so values that differ only by
            // rounding make two totalizers unequal.
            var instanceProps = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var prop in instanceProps)
            {
                object obj1Value = prop.GetValue(this, null);
                object obj2Value = prop.GetValue(obj, null);
                
                if (obj1Value != null && obj2Value != null)
                {
                    if (!obj1Value.Equals(obj2Value))
                        return false;
                    else
                        continue;
                }
                else if (obj1Value == null && obj2Value != null)
                {
                    return false;
                }
                else if (obj1Value != null && obj2Value == null)
                {
                    return false;
                }
            }

            return true;
        }  

        /// <summary>
        /// The hash text joins each selected value followed by "|", e.g. Id 5 and Percentual 12.5
        /// give "...5|...12.5|"; it follows the current culture through string.Format, and changing
        /// any field after insertion into a hashed collection makes the entry unreachable.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string format = string.Empty;

            object[] values = new Object[properties.Count()];
            
            int counter = 0;

            foreach (var prop in properties)
            {
                format += "{" + counter.ToString() + "}|";
                values[counter] = prop.GetValue(this, null);
                counter++;
            }

            return string.Format(format, values).GetHashCode();
        }   
    }
}
