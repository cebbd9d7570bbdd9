using System;
using Iesi.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Equality and hashing here compare only Id and Sexo. Foto (byte array), DataNascimento
    /// (nullable) and Pessoa are skipped by the type filter.
    /// </summary>
    public class PessoaFisica
    {
        public virtual int Id { get; set; }
        public virtual string Sexo { get; set; }
        public virtual byte[] Foto { get; set; }

        public virtual DateTime? DataNascimento { get; set; }

        public virtual Pessoa Pessoa { get; set; }

        /// <summary>
        /// Método sobreescrito na entity para verificar se uma instância PessoaFisica é igual à outra, para isso, a verificação é feita em
        /// todos os campos que representam uma coluna da tabela PESSOAFISICA(no banco de dados), e quando encontrado uma instância nula, ou
        /// quando é encontrado um campo diferente nas duas instâncias, retorna false, caso contrário retorna true.
        /// </summary>
        /// <param name="obj">Instância a ser comparada com essa.</param>
        /// <returns>true:as instâncias PessoaFisica são iguais; false: as instâncias PessoaFisica são diferentes</returns>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

            // Any other runtime type, subclasses included, is unequal.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            var propriedades = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
                    .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var propriedade in propriedades)
            {
                var valorPropriedade1 = propriedade.GetValue(this, null);
                var valorPropriedade2 = propriedade.GetValue(obj, null);

                // Values are compared with their own Equals, and two nulls count as equal.
                if (valorPropriedade1 != null && valorPropriedade2 != null)
                {
                    if (valorPropriedade1.Equals(valorPropriedade2))
                    {
                        continue;
                    }

                    return false;
                }
                else if (valorPropriedade1 == null && valorPropriedade2 != null || valorPropriedade1 != null && valorPropriedade2 == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Método sobreescrito na entity para obter um código hash, baseado em uma string formatada com cada valor dentro
        /// das propriedades que representam as colunas da tabela PESSOAFISICA(no banco).
        /// </summary>
        /// <returns>Código hash da string concatenada</returns>
        public override int GetHashCode()
        {
            // Sorting by name keeps the formatted string stable between calls, matching the
            // property set used by Equals.
            var propriedades = this.GetType().GetProperties()
                .Cast<System.Reflection.PropertyInfo>()
                    .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }
                    .Contains(p.PropertyType))
                    .OrderBy(p => p.Name);

            string strFormato = string.Empty;
            object[] valores = new object[propriedades.Count()];
            int i = 0;
            foreach (var propriedade in propriedades)
            {
                // With Id and Sexo this builds "{0}|{1}|" filled in name order, and a null Sexo
                // formats as empty.
                strFormato += "{" + i + "}" + "|";
                valores[i] = propriedade.GetValue(this, null);
                i++;
            }

            return string.Format(strFormato, valores).GetHashCode();
        }


    }
}
