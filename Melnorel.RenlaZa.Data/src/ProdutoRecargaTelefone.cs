/*
 * Describes a phone top-up product by code, name, operator and credit validity, with either a
 * fixed price or a variable one bounded by minimum, maximum and step. It also carries the lists
 * DDDsPermitidosParaRecargaOnline and EstadosPermitidosParaRecargaPIN.
 * PrecoApresentacaoTelaSelecao turns the price into display text. Equals and GetHashCode compare
 * the primitive and string properties, including that computed text, and leave out Operadora,
 * Modalidade and both lists.
 */
namespace Melnorel.RenlaZa.Data
{
    using Melnorel.RenlaZa.Data.Enum;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ProdutoRecargaTelefone
    {
        #region Propriedades
        public virtual int Id { get; set; }

        public virtual string Codigo { get; set; }

        public virtual string Nome { get; set; }

        public virtual OperadoraTelefonia Operadora { get; set; }

        public virtual double PrecoVenda { get; set; }

        public virtual bool PrecoVariavel { get; set; }

        public virtual int DiasValidadeCreditos { get; set; }

        public virtual double ValorMinimo { get; set; }

        public virtual double ValorMaximo { get; set; }

        public virtual double ValorIncremento { get; set; }

        public virtual List<int> DDDsPermitidosParaRecargaOnline { get; set; }

        public virtual List<string> EstadosPermitidosParaRecargaPIN { get; set; }

        public virtual ModalidadesRecargaCelular Modalidade { get; set; }

        /// <summary>
        /// Retorna o texto que deve ser apresentado na coluna PreçoTelaSelecao, da tela Selecao Produtos do Controle de Recargas
        /// </summary>
        public virtual string PrecoApresentacaoTelaSelecao
        {
            get
            {
                // A variable-price product shows the fixed text "Variável" whatever PrecoVenda
                // holds.
                if (this.PrecoVariavel)
                    return "Variável";
                else
                    return this.PrecoVenda.ToString("0.00");
            }
        }
        #endregion

        #region Equalls e HashCode
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != this.GetType())
                return false;

            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // Included are Id, Codigo, Nome, PrecoVenda, PrecoVariavel, DiasValidadeCreditos, the
            // three Valor bounds and the display text. Two products that differ only in operator,
            // modality or allowed lists are therefore equal.
            foreach (var property in properties.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)))
            {
                object val1 = property.GetValue(this, null);
                object val2 = property.GetValue(obj, null);

                // Doubles compare exactly here, so prices that differ only in their last binary
                // digits make the products unequal.
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Doubles and the display text are formatted with the current culture into the hashed
            // string, so the hash stays consistent only while the culture does not change.
            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string formatString = string.Empty;
            object[] parameters = new object[properties.Count()];
            int i = 0;
            foreach (var property in properties)
            {
                formatString += "{" + i + "}|";
                parameters[i] = property.GetValue(this, null);
                i++;
            }

            int hashCode = string.Format(formatString, parameters).GetHashCode();

            return hashCode;
        }
        #endregion
    }
}
