using System;
using Iesi.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Equality and hashing use only Id, NumeroIM, NomeFantasia and Porte. DataFundacao is nullable
    /// and Pessoa is a reference, so both are ignored.
    /// </summary>
    public class PessoaJuridica
    {
        public virtual int Id { get; set; }
        public virtual string NumeroIM { get; set; }
        public virtual string NomeFantasia { get; set; }

        public virtual DateTime? DataFundacao { get; set; }
        public virtual string Porte { get; set; }


        public virtual Pessoa Pessoa { get; set; }

        /// <summary>
        /// Método sobreescrito na entity para verificar se uma instância PessoaJuridica é igual à outra, para isso, a verificação é feita em
        /// todos os campos que representam uma coluna da tabela PESSOAJURIDICA(no banco de dados), e quando encontrado uma instância nula, ou
        /// quando é encontrado um campo diferente nas duas instâncias, retorna false, caso contrário retorna true.
        /// </summary>
        /// <param name="obj">Instância a ser comparada com essa.</param>
        /// <returns>true:as instâncias PessoaJuridica são iguais; false: as instâncias PessoaJuridica são diferentes</returns>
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

                // Strings compare by value, and two nulls count as equal.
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
        /// das propriedades que representam as colunas da tabela PESSOAJURIDICA(no banco).
        /// </summary>
        /// <returns>Código hash da string concatenada</returns>
        public override int GetHashCode()
        {
            // The name order gives Id, NomeFantasia, NumeroIM, Porte, always in that sequence.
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
                // Four properties build "{0}|{1}|{2}|{3}|", and null strings format as empty.
                strFormato += "{" + i + "}" + "|";
                valores[i] = propriedade.GetValue(this, null);
                i++;
            }

            return string.Format(strFormato, valores).GetHashCode();
        }


    }
}
