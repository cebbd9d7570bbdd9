using System;
using System.Linq;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Equality and hashing compare only Id, Descricao, TipoFechamento and TipoPreco. Dia1 to Dia3
    /// and Fechamento are nullable and SubtipoPrazo is a reference, so they never affect the
    /// result.
    /// </summary>
    public class Prazo
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual int TipoFechamento { get; set; }
        public virtual int? Dia1 { get; set; }
        public virtual int? Dia2 { get; set; }
        public virtual int? Dia3 { get; set; }
        public virtual bool? Fechamento { get; set; }
        public virtual string TipoPreco { get; set; }

        public virtual SubtipoPrazo SubtipoPrazo { get; set; }

        /// <summary>
        /// Método sobreescrito na entity para verificar se uma instância Prazo é igual à outra, para isso, a verificação é feita em
        /// todos os campos que representam uma coluna da tabela Prazo(no banco de dados), e quando encontrado uma instância nula, ou
        /// quando é encontrado um campo diferente nas duas instâncias, retorna false, caso contrário retorna true.
        /// </summary>
        /// <param name="obj">Instância a ser comparada com essa.</param>
        /// <returns>true:as instâncias Prazo são iguais; false: as instâncias Prazo são diferentes</returns>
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

                // Two nulls count as equal, and a null on one side only makes the instances
                // different.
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
        /// das propriedades que representam as colunas da tabela Prazo(no banco).
        /// </summary>
        /// <returns>Código hash da string concatenada</returns>
        public override int GetHashCode()
        {
            // Sorted by name so the hash string keeps a fixed order, over the same properties as
            // Equals.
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
                // Four properties build "{0}|{1}|{2}|{3}|". Changing a compared field changes the
                // hash.
                strFormato += "{" + i + "}" + "|";
                valores[i] = propriedade.GetValue(this, null);
                i++;
            }

            return string.Format(strFormato, valores).GetHashCode();
        }
    }
}
