/*
 * Holds a special price for a person or price group, applied to a fuel, product, service, or
 * product or service group, with derived display text, description and item code. Each derived
 * getter checks the linked items in a fixed order and takes the first whose Id is above zero.
 * Equals and GetHashCode compare by reflection over Id, TipoPrecoEspecial, PrecoEspecialUnitario
 * and the three derived strings. Calling them runs those getters, including the item-code lookup
 * through CacheDados, while the nullable ValorPreco and all references are not compared directly.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class PrecoEspecial
    {
        #region Propriedades Mapeadas

        public virtual Int32 Id
        {
            get;
            set;
        }

        /// <summary>
        /// Indica se o preço é em percentual (1) ou valor absoluto (2)
        /// </summary>
        public virtual Int32 TipoPrecoEspecial
        {
            get;
            set;
        }

        /// <summary>
        /// No caso de preço em percentual, este campo deverá ser tratado dividindo por 100,
        /// em outras palavras, um percentual de 5% é armazenado como 5,00 e não 0,05
        /// </summary>
        public virtual Double? ValorPreco
        {
            get;
            set;
        }

        #endregion

        #region Relacionamentos

        public virtual Pessoa Pessoa
        {
            get;
            set;
        }

        public virtual GrupoPreco GrupoPreco
        {
            get;
            set;
        }

        public virtual Combustivel Combustivel
        {
            get;
            set;
        }

        public virtual Produto Produto
        {
            get;
            set;
        }

        public virtual Servico Servico
        {
            get;
            set;
        }

        public virtual ServicoNivel1 ServicoNivel1
        {
            get;
            set;
        }

        public virtual ProdutoNivel1 ProdutoNivel1
        {
            get;
            set;
        }

        #endregion

        #region Dados Adicionais

        /// <summary>
        /// Plain double outside the Propriedades Mapeadas region; the formatted text below is built
        /// from this value, not from ValorPreco.
        /// </summary>
        public virtual double PrecoEspecialUnitario
        {
            get;
            set;
        }

        public virtual string PrecoEspecialUnitarioFormatado
        {
            get
            {
                // A fuel link takes priority over every other link and gets three decimals, so 4.5
                // shows as "4.500" with the current culture's decimal separator.
                if (Combustivel != null && Combustivel.Id > 0)
                    return PrecoEspecialUnitario.ToString("0.000");

                // && binds tighter than ||, so either group with a positive Id qualifies. The
                // value uses default formatting plus a percent sign, so 5 shows as "5%".
                if (ProdutoNivel1 != null && ProdutoNivel1.Id > 0
                    || ServicoNivel1 != null && ServicoNivel1.Id > 0)
                    return PrecoEspecialUnitario.ToString() + "%";

                // Reached for a product, a service or no link at all, so 12.5 shows as "12.50".
                return PrecoEspecialUnitario.ToString("0.00");
            }
        }

        public virtual string Descricao
        {
            get
            {
                // The order here is fuel, product, product group, service, service group. A link
                // whose Id is 0 is passed over as if it were null.
                if (Combustivel != null && Combustivel.Id > 0)
                    return Combustivel.Descricao;

                if (Produto != null && Produto.Id > 0)
                    return Produto.Descricao;

                if (ProdutoNivel1 != null && ProdutoNivel1.Id > 0)
                    return ProdutoNivel1.Descricao;

                if (Servico != null && Servico.Id > 0)
                    return Servico.Descricao;

                if (ServicoNivel1 != null && ServicoNivel1.Id > 0)
                    return ServicoNivel1.Descricao;

                return String.Empty;
            }
        }

        public virtual string CodigoItem
        {
            get
            {
                if (Combustivel != null && Combustivel.Id > 0)
                {
                    // A fuel uses the AbastecimentoManual item type for the fiscal code lookup.
                    return CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.AbastecimentoManual, Combustivel);
                }

                if (Produto != null && Produto.Id > 0)
                {
                    return CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, Produto);
                }

                if (Servico != null && Servico.Id > 0)
                {
                    return CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Servico, Servico);
                }
                
                // Unlike Descricao, the service is checked before the product group here. A record
                // with both Servico and ProdutoNivel1 set therefore gets the service code but the
                // product group description.
                if (ProdutoNivel1 != null && ProdutoNivel1.Id > 0)
                {
                    // Groups have no fiscal code lookup: ProdutoNivel1 Id 12 yields "G12" and
                    // ServicoNivel1 Id 3 yields "GS3".
                    return "G" + ProdutoNivel1.Id;
                }
                
                if (ServicoNivel1 != null && ServicoNivel1.Id > 0)
                {
                    return "GS" + ServicoNivel1.Id;
                }

                return string.Empty;
            }
        }

        #endregion

        #region Sobreescritas de Métodos Genéricos

        public override bool Equals(object obj)
        {
            if (this == obj) { return true; }

            if (obj == null || obj.GetType() != this.GetType()) { return false; }

            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            // Besides the stored ints and double, this picks up PrecoEspecialUnitarioFormatado,
            // Descricao and CodigoItem. Two records linked to different items usually differ
            // through those strings.
            foreach (var prop in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valueA = prop.GetValue(this, null);
                var valueB = prop.GetValue(obj, null);

                if (valueA != null && valueB != null)
                {
                    if (!valueA.Equals(valueB)) { return false; }
                }
                else if ((valueA == null && valueB != null) || (valueA != null && valueB == null)) { return false; }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var join = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                .Cast<PropertyInfo>()
                                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                .OrderBy(p => p.Name);

            var format = String.Empty;
            var args = new object[join.Count()];
            var argIndex = 0;
            foreach (var prop in join)
            {
                format += "{" + argIndex + "}|";
                args[argIndex] = prop.GetValue(this, null);
                argIndex++;
            }

            return String.Format(format, args).GetHashCode();
        }

        #endregion
    }
}
