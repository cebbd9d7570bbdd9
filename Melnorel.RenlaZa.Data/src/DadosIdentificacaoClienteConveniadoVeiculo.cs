/*
 * Carries the result of identifying a customer, an agreement holder and possibly a vehicle,
 * together with the plate, brand, driver, odometer, hour meter and customer document that were
 * entered or found. Equals and GetHashCode use only the string and int members. The Cliente,
 * ClientePrecoEspecial, Conveniado and Veiculo references therefore never affect equality or the
 * hash.
 */
using System.Linq;
using System.Xml.Serialization;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe criada para conter uma instância de cliente, uma instância de conveniado (e veículo se for a chamada a partir de um cliente conveniado)
    ///     encontradas a partir dos identificadores passados de placa do veículo, CPF do cliente, leitor de CarCard.
    /// </summary>
    public class DadosIdentificacaoClienteConveniadoVeiculo
    {
        /// <summary>
        /// Entity references such as this one are skipped by the reflection filter in Equals and
        /// GetHashCode.
        /// </summary>
        public Cliente Cliente { get; set; }

        public Cliente ClientePrecoEspecial { get; set; }

        public Conveniado Conveniado { get; set; }

        public Veiculo Veiculo { get; set; }

        public string Placa { get; set; }

        public string Marca { get; set; }

        public string Motorista { get; set; }

        /// <summary>
        /// KM and Horimetro are ints that default to 0, so an instance with no readings equals one
        /// whose readings were set to 0 explicitly.
        /// </summary>
        public int KM { get; set; }

        public int Horimetro { get; set; }

        public string CPF_CNPJ_Cliente { get; set; }

        #region Implementação da comparação por propriedades da classe.

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            { return true; }
            if ((obj == null) || (obj.GetType() != GetType()))
            { return false; }
            // Six properties qualify: Placa, Marca, Motorista, KM, Horimetro and CPF_CNPJ_Cliente.
            // Strings compare ordinally, so plates "abc1234" and "ABC1234" make two instances
            // unequal.
            var propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive) ||
                                                                                                            (new System.Type[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)));
            foreach (var propriedade in propriedades)
            {
                var valorThis = propriedade.GetValue(this, null);
                var valorOutro = propriedade.GetValue(obj, null);

                // A null string on one side only is a mismatch, while nulls on both sides pass.
                if (valorThis != null && valorOutro != null)
                {
                    // Confere por igualdade.
                    if (!(valorThis.Equals(valorOutro)))
                    {
                        return false;
                    }
                }
                else if ((valorThis == null && valorOutro != null) || (valorThis != null && valorOutro == null))
                {
                    // Confere valores nulos.
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorted by name, the slots are CPF_CNPJ_Cliente, Horimetro, KM, Marca, Motorista,
            // Placa.
            var propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                                                           new System.Type[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string resultado = string.Empty;
            object[] valoresPropriedades = new object[propriedades.Count()];
            int indice = 0;
            foreach (var propriedade in propriedades)
            {
                resultado += "{" + indice.ToString() + "}|";
                valoresPropriedades[indice] = propriedade.GetValue(this, null);
                indice++;
            }

            // Nulls format as empty text, so an instance with only Placa "ABC1234" set hashes
            // "|0|0|||ABC1234|", the same as one with empty strings in place of the nulls.
            return string.Format(resultado, valoresPropriedades).GetHashCode();
        }

        #endregion
    }
}
