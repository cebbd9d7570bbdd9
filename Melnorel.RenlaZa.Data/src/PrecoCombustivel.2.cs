using System;
using Iesi.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Equality and hashing take Id, DataMovimento, Turno, the replication fields, HashCodePAFECF
    /// and PrecoCusto3CasasDecimais. All nullable Double prices and Combustivel are skipped, so two
    /// rows differing only in sale price compare equal.
    /// </summary>
    public class PrecoCombustivel
    {
        
        public virtual int Id { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual short Turno { get; set; }
        public virtual Double? PrecoCusto { get; set; }
        
        public virtual Double? PrecoVendaVista { get; set; }
        public virtual Double? PrecoVendaPrazo { get; set; }

        public virtual Double? PrecoVendaPromocao { get; set; }

        public virtual Double? PercentualICMS { get; set; }
        public virtual Double? ValorComissao { get; set; }
        public virtual Double? PercentualComissao { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        
        //===============================================================
        //PROPRIEDADES DE CONTROLE DE REPLICACAO
        //===============================================================
        public virtual Int32 PFWinId { get; set; }
        public virtual Boolean ImpedirReplicacao { get; set; }
        public virtual Boolean CadastradoPDV { get; set; }
        public virtual Int16 ContadorControleReplicacao { get; set; }

        /// <summary>
        /// Retorna o preco de custo arredondado em 3 casas decimais, para utilizar em método onde já foi aplicado o 3 casas decimais
        /// </summary>
        public virtual double PrecoCusto3CasasDecimais { get { return Math.Round(PrecoCusto ?? 0, 3); } }
        public virtual int HashCodePAFECF { get; set; }

        /// <summary>
        /// Método sobreescrito na entity para verificar se uma instância PrecoCombustivel é igual à outra, para isso, a verificação é feita em
        /// todos os campos que representam uma coluna da tabela PRECOCOMBUSTIVEL(no banco de dados), e quando encontrado uma instância nula, ou
        /// quando é encontrado um campo diferente nas duas instâncias, retorna false, caso contrário retorna true.
        /// </summary>
        /// <param name="obj">Instância a ser comparada com essa.</param>
        /// <returns>true:as instâncias PrecoCombustivel são iguais; false: as instâncias PrecoCombustivel são diferentes</returns>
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

                // Doubles compare exactly through Equals, so 1.2345 and 1.234 differ before
                // rounding.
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
        /// das propriedades que representam as colunas da tabela PRECOCOMBUSTIVEL(no banco).
        /// </summary>
        /// <returns>Código hash da string concatenada</returns>
        public override int GetHashCode()
        {
            // Sorted by name for a stable string, over the same properties as Equals.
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
                // Each value is formatted with the current culture, so DataMovimento and decimals
                // render with its separators.
                strFormato += "{" + i + "}" + "|";
                valores[i] = propriedade.GetValue(this, null);
                i++;
            }

            return string.Format(strFormato, valores).GetHashCode();
        }
    }
}
