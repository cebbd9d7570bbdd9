/*
 * Models a pump nozzle: its mapped columns plus read-only values derived from them. The derived
 * values are a display label, fuel and product descriptions taken from the linked Tanque, integer
 * and decimal digit counts read from PrecisaoEncerrante, and a label for TipoVenda.
 * ObterPrecoUnitario uses TipoVenda to pick one of the three prices of a PrecoCombustivel. Equals
 * and GetHashCode reflect over the same property set, so the derived strings and counts are
 * compared alongside the stored columns.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Bico
    {
        #region Campos Mapeados
        public virtual int Id { get; set; }
        public virtual double? EncerranteAberturaLitros { get; set; }
        public virtual double? EncerranteAberturaValor { get; set; }
        public virtual string PrecisaoEncerrante { get; set; }
        public virtual double AutomacaoPulsos { get; set; }
        public virtual int AutomacaoPosicaoAbastecimento { get; set; }
        public virtual string AutomacaoBomba { get; set; }
        public virtual string AutomacaoCodigoLeitor { get; set; }
        public virtual int? AutomacaoBico { get; set; }
        public virtual string AutomacaoPonto { get; set; }
        public virtual bool BicoFora { get; set; }
        public virtual bool MudancaPreco { get; set; }
        public virtual int? CasasConversaoLitros { get; set; }
        public virtual int? TipoVenda { get; set; }
        public virtual Cobertura Cobertura { get; set; }
        public virtual Tanque Tanque { get; set; }
        public virtual double UltimoPrecoEnviadoAutomacao { get; set; }
        public virtual DateTime? DataMovimentoDesativacao { get; set; }
        public virtual short? TurnoDesativacao { get; set; }
        public virtual Bomba Bomba { get; set; }
        public virtual int HashCodePAFECF { get; set; }
        #endregion

        #region Campos de Apoio
        public virtual string BicoFormatado
        {
            get
            {
                // Id 12 gives "B12", and Id 0 gives "B0".
                return "B" + Id.ToString();
            }
        }

        /// <summary>
        /// These fallbacks are used whenever PrecisaoEncerrante is null, shorter than two
        /// characters, or yields a digit outside 1 to 9.
        /// </summary>
        private int qtdPadraoCasasInteiras = 6;
        private int qtdPadraoCasasDecimais = 3;

        public virtual string DescricaoCombustivel
        {
            get
            {
                // A missing Tanque, or one with Id 0 or below, yields an empty string before
                // either description is read.
                if (Tanque == null || !(Tanque.Id > 0))
                    return string.Empty;
                // The Combustivel description wins. The Produto description is used only when no
                // Combustivel has a positive Id. If neither is present, the result is "".
                if (Tanque.Combustivel != null && Tanque.Combustivel.Id > 0)
                    return Tanque.Combustivel.Descricao;
                else if (Tanque.Produto != null && Tanque.Produto.Id > 0)
                    return Tanque.Produto.Descricao;
                else
                    return "";
            }
        }

        public virtual string DescricaoProduto
        {
            get
            {
                if (Tanque == null || !(Tanque.Id > 0))
                    return string.Empty;
                else if (Tanque.Produto == null || !(Tanque.Produto.Id > 0))
                    return string.Empty;
                else
                    return Tanque.Produto.Descricao;
            }
        }

        public virtual int NumeroCasasInteirasEncerrante
        {
            get
            {
                int qtd = 0;

                // The first character is the integer count, but only when the value has at least
                // two characters. A single "8" is ignored and 6 applies.
                if (PrecisaoEncerrante != null && PrecisaoEncerrante.Length >= 2)
                    qtd = Util.ToInt32(PrecisaoEncerrante.Substring(0, 1));
                // Anything Util.ToInt32 returns outside 1 to 9 falls back to 6. For "83" the
                // result is 8.
                if (qtd <= 0 || qtd > 9)
                    qtd = qtdPadraoCasasInteiras;

                return qtd;
            }
        }

        public virtual int NumeroCasasDecimaisEncerrante
        {
            get
            {
                int qtd = 0;

                // The second character is the decimal count, so "83" gives 3 here. A null or
                // one-character value gives 3 by default.
                if (PrecisaoEncerrante != null && PrecisaoEncerrante.Length >= 2)
                    qtd = Util.ToInt32(PrecisaoEncerrante.Substring(1, 1));
                if (qtd <= 0 || qtd > 9)
                    qtd = qtdPadraoCasasDecimais;

                return qtd;
            }
        }

        public virtual double PrecoVigente { get; set; }

        public virtual string DescricaoTipoVenda
        {
            get
            {
                // Only 2 and 3 have their own labels. 1, null or any other number shows as "À
                // Vista".
                if (TipoVenda == 2)
                    return "A Prazo";
                if (TipoVenda == 3)
                    return "Promocional";

                return "À Vista";
            }
        }

        /// <summary>
        /// Instances are equal when they are the same reference, or when they have the same exact
        /// runtime type and equal values in every public primitive, string, DateTime or TimeSpan
        /// property. Nullable properties such as TipoVenda and DataMovimentoDesativacao are
        /// skipped, and so are the Tanque, Bomba and Cobertura references. The derived strings are
        /// compared, so TipoVenda 1 and null match through DescricaoTipoVenda.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            PropertyInfo[] propriedades = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var propriedade in propriedades.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valor1 = propriedade.GetValue(this, null);
                var valor2 = propriedade.GetValue(obj, null);

                // Null on both sides passes. Null on one side only fails, so a null
                // PrecisaoEncerrante does not match "".
                if (valor1 != null && valor2 != null)
                {
                    if (!valor1.Equals(valor2))
                        return false;
                }
                else if (valor1 == null && valor2 != null || valor1 != null && valor2 == null)
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // The filter is the same as in Equals, and the properties are sorted by name so the
            // placeholder order is fixed.
            var campos = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var camposFormatados = "";
            var valoresCampos = new object[campos.Count()];

            int i = 0;
            foreach (var campo in campos)
            {
                // Builds "{0}|{1}|..." with one slot per property. Null values format as empty
                // text.
                camposFormatados += "{" + i.ToString() + "}|";
                valoresCampos[i] = campo.GetValue(this, null);
                i++;
            }

            // Doubles such as PrecoVigente format with the current culture. The hash changes
            // whenever a compared property changes, or whenever the linked Tanque's descriptions
            // change.
            return string.Format(camposFormatados, valoresCampos).GetHashCode();
        }
        #endregion

        public virtual double ObterPrecoUnitario(PrecoCombustivel precoComb)
        {
            // A null price table gives 0.
            if (precoComb == null)
                return 0;

            double result = 0;
            // 1, 2 and 3 pick the à vista, a prazo and promocional price, and each gives 0 when
            // that price is null. A null or other TipoVenda uses the à vista price, matching the
            // "À Vista" label that DescricaoTipoVenda gives those cases.
            switch (TipoVenda)
            {
                case 1:  //"À Vista";
                default:
                    result = precoComb.PrecoVendaVista ?? 0;
                    break;

                case 2: //"A Prazo";
                    result = precoComb.PrecoVendaPrazo ?? 0;
                    break;

                case 3: //"Promocional";
                    result = precoComb.PrecoVendaPromocao ?? 0;
                    break;
            }
            return result;
        }
    }
}
