using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// The Bico entity.
    /// </summary>
    public class Bico
    {
        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        /// <value>
        /// The ID.
        /// </value>
        public virtual int Id { get; set; }

        /// <summary>
        /// Meter reading at opening, in litres; null when no opening reading has been recorded.
        /// </summary>
        public virtual double? EncerranteAberturaLitros { get; set; }
        /// <summary>
        /// Gets or sets the encerrante abertura valor.
        /// </summary>
        /// <value>
        /// The encerrante abertura valor.
        /// </value>
        public virtual double? EncerranteAberturaValor { get; set; }

        /// <summary>
        /// Gets or sets the precisão encerrante.
        /// </summary>
        /// <value>
        /// The precisão encerrante.
        /// </value>
        public virtual string PrecisaoEncerrante { get; set; }

        /// <summary>
        /// Fallback used when PrecisaoEncerrante gives no digit from 1 to 9 in its first position.
        /// </summary>
        private int qtdPadraoCasasInteiras = 6;
        /// <summary>
        /// First character of PrecisaoEncerrante, e.g. "63" gives 6 integer digits; null, shorter
        /// than two characters, 0 or non-digit falls back to 6.
        /// </summary>
        public virtual int NumeroCasasInteirasEncerrante
        {
            get
            {
                int nroInteiro = 0;
                // Both precision getters require at least two characters, so a one-character value
                // like "7" is ignored and the defaults apply.
                if (PrecisaoEncerrante != null && PrecisaoEncerrante.Length >= 2)
                {
                    nroInteiro = Util.ToInt32(PrecisaoEncerrante.Substring(0, 1));
                }

                // Zero also covers an unparsable character, so the fallback replaces it rather
                // than yielding a meter with no integer digits.
                if (nroInteiro <= 0 || nroInteiro > 9)
                {
                    nroInteiro = qtdPadraoCasasInteiras;
                }
                return nroInteiro;
            }
        }

        /// <summary>
        /// Fallback used when PrecisaoEncerrante gives no digit from 1 to 9 in its second position.
        /// </summary>
        private int qtdPadraoCasasDecimais = 3;
        /// <summary>
        /// Second character of PrecisaoEncerrante, e.g. "63" gives 3 decimal places; a missing or
        /// zero digit falls back to 3.
        /// </summary>
        public virtual int NumeroCasasDecimaisEncerrante
        {
            get
            {
                int nroDecimal = 0;
                if (PrecisaoEncerrante != null && PrecisaoEncerrante.Length >= 2)
                {
                    nroDecimal = Util.ToInt32(PrecisaoEncerrante.Substring(1, 1));
                }

                if (nroDecimal <= 0 || nroDecimal > 9)
                {
                    nroDecimal = qtdPadraoCasasDecimais;
                }
                return nroDecimal;
            }
        }

        /// <summary>
        /// Gets or sets the último preço do combustível enviado para a automação comercial.
        /// </summary>
        /// <value>
        /// The automacao preco combustivel.
        /// </value>
        public virtual double UltimoPrecoEnviadoAutomacao { get; set; }

        /// <summary>
        /// Data da desativação do bico no mobile
        /// </summary>
        public virtual DateTime? DataMovimentoDesativacao { get; set; }

        /// <summary>
        /// Turno que foi desativado
        /// </summary>
        public virtual short? TurnoDesativacao { get; set; }

        /// <summary>
        /// Gets or sets the automação pulsos.
        /// </summary>
        /// <value>
        /// The automação pulsos.
        /// </value>
        public virtual double AutomacaoPulsos { get; set; }

        /// <summary>
        /// Gets or sets the automação posição abastecimento.
        /// </summary>
        /// <value>
        /// The automação posição abastecimento.
        /// </value>
        public virtual int AutomacaoPosicaoAbastecimento { get; set; }

        /// <summary>
        /// Gets or sets the automação bomba.
        /// </summary>
        /// <value>
        /// The automação bomba.
        /// </value>
        public virtual string AutomacaoBomba { get; set; }

        /// <summary>
        /// Gets or sets the automação codigo leitor.
        /// </summary>
        /// <value>
        /// The automação codigo leitor.
        /// </value>
        public virtual string AutomacaoCodigoLeitor { get; set; }

        /// <summary>
        /// Gets or sets the automação bico.
        /// </summary>
        /// <value>
        /// The automação bico.
        /// </value>
        public virtual int? AutomacaoBico { get; set; }

        /// <summary>
        /// Gets or sets the automacao ponto.
        /// </summary>
        /// <value>
        /// The automacao ponto.
        /// </value>
        public virtual string AutomacaoPonto { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [bico fora].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [bico fora]; otherwise, <c>false</c>.
        /// </value>
        public virtual bool BicoFora { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [mudanca preco].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [mudanca preco]; otherwise, <c>false</c>.
        /// </value>
        public virtual bool MudancaPreco { get; set; }

        /// <summary>
        /// Gets or sets the casas conversao litros.
        /// </summary>
        /// <value>
        /// The casas conversao litros.
        /// </value>
        public virtual int? CasasConversaoLitros { get; set; }

        /// <summary>
        /// Gets or sets the tipo venda permitida. (1 - À vista / 2 - À prazo / 3 - Promocional)
        /// </summary>
        /// <value>
        /// The tipo venda.
        /// </value>
        public virtual int? TipoVenda { get; set; }

        /// <summary>
        /// Gets or sets the cobertura.
        /// </summary>
        /// <value>
        /// The cobertura.
        /// </value>
        public virtual Cobertura Cobertura { get; set; }

        /// <summary>
        /// Gets or sets the tanque.
        /// </summary>
        /// <value>
        /// The tanque.
        /// </value>
        public virtual Tanque Tanque { get; set; }

        /// <summary>
        /// Gets the formatted bico.
        /// </summary>
        /// <value>
        /// The formatted bico.
        /// </value>
        public virtual string BicoFormatado
        {
            get
            {
                // Built from Id alone, so Id 12 gives "B12", and an unsaved nozzle with Id 0 gives
                // "B0".
                return "B" + Id;
            }
        }

        /// <summary>
        /// Gets the descrição do combustivel.
        /// </summary>
        /// <value>
        /// The descrição do combustivel
        /// </value>
        public virtual string DescricaoCombustivel
        {
            get
            {
                // An unsaved tank (Id 0 or less) is treated like no tank, so the description is
                // empty rather than read from a transient object.
                if (Tanque == null || Tanque.Id <= 0)
                {
                    return string.Empty;
                }

                if (Tanque.Combustivel == null || Tanque.Combustivel.Id <= 0)
                {
                    return string.Empty;
                }

                // May still be null if the saved fuel has no description.
                return Tanque.Combustivel.Descricao;
            }
        }

        /// <summary>
        /// Gets or sets the bomba.
        /// </summary>
        /// <value>
        /// The bomba.
        /// </value>
        public virtual Bomba Bomba { get; set; }

        /// <summary>
        /// Determines whether the specified System.Object is equal to the current System.Object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>True if the specified object  is equal to the current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            // Reference check first; also covers comparing an instance with itself without
            // reflection.
            if (this == obj)
            {
                return true;
            }

            // Exact runtime type must match, so a proxy and a plain instance of the same row
            // compare unequal.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            // Only primitive, string, DateTime and TimeSpan properties take part; nullable types
            // such as int? and double?, enums and references like Tanque or Bomba are ignored.
            foreach (var prop in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object a = prop.GetValue(this, null);
                object b = prop.GetValue(obj, null);

                // Both present: any single differing value makes the objects unequal.
                if (a != null && b != null)
                {
                    if (a.Equals(b))
                    {
                        continue;
                    }

                    return false;
                }

                // Exactly one side null means unequal; both null counts as a match and the loop
                // continues.
                if (a == null && b != null || a != null && b == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for the current System.Object.</returns>
        public override int GetHashCode()
        {
            // Ordered by name so the same values always produce the same format string and the
            // same hash, whatever order reflection returns.
            var props = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string fStr = string.Empty;
            object[] fObj = new object[props.Count()];
            int count = 0;

            foreach (var prop in props)
            {
                // Builds "{0}|{1}|...", one slot per property, separated so adjacent values cannot
                // run together.
                fStr += "{" + count + "}|";
                fObj[count] = prop.GetValue(this, null);
                count = count + 1;
            }

            // Null values format as empty text, so null and "" strings hash the same; the hash
            // changes whenever a compared property changes.
            return string.Format(fStr, fObj).GetHashCode();
        }

        /// <summary>
        /// Hash code para cálculo no PAF.
        /// </summary>
        /// <value>
        /// The hash code pafecf.
        /// </value>
        public virtual int HashCodePAFECF { get; set; }

        #region Métodos

        /// <summary>
        /// Obtém o preço unitário de um abastecimento.
        /// </summary>
        /// <param name="precoComb">Preco Combustivel</param>
        /// <returns>
        /// O valor do preço unitário.
        /// </returns>
        public virtual double ObterPrecoUnitario(PrecoCombustivel precoComb)
        {
            // No price record means no price; callers get 0 rather than an exception.
            if (precoComb == null)
            {
                return 0;
            }

            // Obtém o preço do combustível conforme o tipo de venda
            double precoUnitario = 0;
            // A null TipoVenda is priced as cash sale, matching DescricaoTipoVenda; an
            // unrecognised value leaves the price at 0.
            switch (TipoVenda ?? (int)Enum.TiposVenda.AVista)
            {
                case (int)Enum.TiposVenda.AVista:
                    // A missing price for the matching sale type also yields 0.
                    precoUnitario = precoComb.PrecoVendaVista.GetValueOrDefault();
                    break;

                case (int)Enum.TiposVenda.APrazo:
                    precoUnitario = precoComb.PrecoVendaPrazo.GetValueOrDefault();
                    break;

                case (int)Enum.TiposVenda.Promocional:
                    precoUnitario = precoComb.PrecoVendaPromocao.GetValueOrDefault();
                    break;
            }

            return precoUnitario;
        }

        /// <summary>
        /// Descrição do tipo de venda
        /// </summary>

        public virtual string DescricaoTipoVenda
        {
            get
            {
                // Anything not a-prazo or promotional, including null, is described as cash sale.
                if (TipoVenda == (int)Enum.TiposVenda.APrazo)
                {
                    return "A Prazo";
                }
                else if (TipoVenda == (int)Enum.TiposVenda.Promocional)
                {
                    return "Promocional";
                }
                else
                {
                    return "À Vista";
                }
            }
        }

        /// <summary>
        /// Provisório. Atributo preenchido no momento em que a lista de bicoss é carregada pelo Mobile.
        /// O atributo contém o preco atualmente setado no bico no banco de dados da automação.
        /// </summary>
        public virtual double PrecoVigente { get; set; }

        #endregion

    }
}
