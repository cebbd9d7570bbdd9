/*
 * Gathers the customer, special-price customer, Conveniado and Veiculo found for a sale, together
 * with typed-in plate, make, driver, KM and customer document. Equality compares only the
 * simple-typed values: Placa, Marca, Motorista, KM and CPF_CNPJ_Cliente. The four entity
 * references pass neither filter and are ignored by Equals and GetHashCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class DadosIdentificacaoClienteConveniadoVeiculo
    {
        #region Atributos
        public Cliente Cliente { get; set; }

        public Cliente ClientePrecoEspecial { get; set; }

        public Conveniado Conveniado { get; set; }

        public Veiculo Veiculo { get; set; }

        public string Placa { get; set; }

        public string Marca { get; set; }

        public string Motorista { get; set; }

        public int KM { get; set; }
        public string CPF_CNPJ_Cliente { get; set; }
        #endregion
        #region Construtor
        public DadosIdentificacaoClienteConveniadoVeiculo()
        {
        }
        #endregion

        public override bool Equals(System.Object obj)
        {
            if (object.ReferenceEquals(this, obj))
                return true;
            if ((obj == null) || (obj.GetType() != this.GetType()))
                return false;
            // Only properties whose type is primitive, string, DateTime or TimeSpan are kept, so
            // two instances with different Cliente objects but the same typed values are equal.
            IEnumerable<System.Reflection.PropertyInfo> propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));
            foreach (var propriedade in propriedades)
            {
                object valor1 = propriedade.GetValue(this, null);
                object valor2 = propriedade.GetValue(obj, null);

                if (valor1 != null && valor2 != null)
                    if (valor1.Equals(valor2))
                        continue;
                    else
                        return false;
                if ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null))
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {

            IEnumerable<System.Reflection.PropertyInfo> propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);
            string mascara = string.Empty;
            object[] argumentos = new object[propriedades.Count()];

            int i = 0;
            foreach (var propriedade in propriedades)
            {
                // Worked example: the sorted order is CPF_CNPJ_Cliente, KM, Marca, Motorista,
                // Placa. With KM 0 and every string null, the mask "{0}|{1}|{2}|{3}|{4}|" formats
                // to "|0||||", since null fills a slot with nothing.
                mascara += "{" + i + "}" + "|";
                argumentos[i] = propriedade.GetValue(this, null);
                i++;
            }

            return string.Format(mascara, argumentos).GetHashCode();
        }

    }
}
