using System;
using Iesi.Collections.Generic;
using WBData = Melnorel.RenlaZa.Data.Enum;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe responsável por armazenar os itens de uma Afericao.
    /// </summary>
    public class ItemAfericao
    {
        #region Propriedades

        /// <summary>
        /// Identificador gerado no Banco de Dados.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Referência a Afericao.
        /// </summary>
        public virtual Afericao Afericao { get; set; }

        /// <summary>
        /// Bico ao qual o item pertence.
        /// </summary>
        public virtual Bico Bico { get; set; }

        /// <summary>
        /// Combustível ao qual o item pertence.
        /// </summary>
        public virtual Combustivel Combustivel { get; set; }

        /// <summary>
        /// Quantidade do item.
        /// </summary>
        public virtual double Quantidade { get; set; }

        /// <summary>
        /// Preço Unitário do item.
        /// </summary>
        public virtual double PrecoUnitario { get; set; }

        /// <summary>
        /// Valor do item.
        /// </summary>
        public virtual double ValorItem { get; set; }

        /// <summary>
        /// Sequencia do Item, como os códigos fiscais que podem se repetir na venda, é necessário criar um identificador para poder 
        /// organizar na ordem correta.
        /// </summary>
        public virtual int SequenciaItem { get; set; }

        /// <summary>
        /// Referência para o item original de Automação utilizado para a criação do registro de item de venda.
        /// Objetivo: Possibilitar realizar a baixa de entrada do item original na impressora durante o fechamento de venda.
        /// </summary>
        public virtual AbastecimentoAutomacao AbastecimentoAutomacao { get; set; }

        /// <summary>
        /// Código Fiscal informado no ECF vinculado ao Combustível ou Produto informado na relação GEO Combustíveis e GEO Produtos.
        /// </summary>
        public virtual String CodigoFiscal
        {
            get
            {
                // A linked automation record with positive Id selects ItemF02, otherwise ItemF01;
                // an unsaved record with Id 0 counts as unlinked.
                return CacheDados.ObterCodigoFiscalItem(this.AbastecimentoAutomacao != null &&
                    this.AbastecimentoAutomacao.Id > 0 ? WBData.TiposEntidadeItemVenda.ItemF02 : WBData.TiposEntidadeItemVenda.ItemF01,
                    this.Combustivel);
            }
        }

        /// <summary>
        /// Descrição do Item.
        /// </summary>
        public virtual String DescricaoItem
        {
            get
            {
                // Fuel with Id 0 or less counts as missing and gives an empty description.
                if (Combustivel != null && Combustivel.Id > 0)
                    return Combustivel.Descricao;
                else
                    return String.Empty;
            }
        }

        /// <summary>
        /// Sigla da Unidade de Medida do Item.
        /// </summary>
        public virtual String SiglaUnidadeMedida
        {
            get
            {
                if (Combustivel != null && Combustivel.Id > 0)
                {
                    // A fuel without a type falls back to "LT".
                    if (Combustivel.Tipo == null)
                        return "LT";
                    else
                        return Combustivel.Tipo.SiglaUnidadeMedida;
                }
                else
                    return String.Empty;
            }
        }
        /// <summary>
        /// Recomputed on every read from quantity and unit price, independent of the stored
        /// ValorItem, so the two can differ.
        /// </summary>
        public virtual double ValorTotal { get { return CacheDados.CalcularValorTotalItem(this.Quantidade, this.PrecoUnitario, false); } }
        #endregion

        #region Equals e HashCode

        /// <summary>
        /// Sobrescrita do Método <see cref="Equals(object)"/> para comparar pelas propriedades
        /// de tipos primitivos, string, DateTime e TimeSpan, 
        /// ignorando as propriedades que se referenciam a objetos.
        /// </summary>
        /// <param name="obj">Objeto que será comparado.</param>
        /// <returns>Indicador se possui todas as propriedades com o mesmo valor.</returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            // CodigoFiscal and ValorTotal are read here too, so every comparison calls into
            // CacheDados.
            foreach (var pri in this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object valueLeft = pri.GetValue(this, null);
                object valueRigth = pri.GetValue(obj, null);

                if (valueLeft != null && valueRigth != null)
                {
                    if (valueLeft.Equals(valueRigth))
                        continue;
                    else
                        return false;
                }
                else if (valueLeft == null && valueRigth != null || valueLeft != null && valueRigth == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Sobrescrita do Método <see cref="GetHashCode()"/> para gerar um hash (formatado a partir de todas as propriedades com tipos normais) 
        /// que identifique unicamente cada instância da classe.
        /// </summary>
        /// <returns>Int32 que indica o hash.</returns>
        public override int GetHashCode()
        {
            // The hash also reads the computed properties, so it depends on cache state at call
            // time.
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string formatString = string.Empty;
            object[] formatValues = new object[props.Count()];
            int i = 0;

            foreach (var propertyInfo in props)
            {
                formatString += "{" + i + "}|";
                formatValues[i] = propertyInfo.GetValue(this, null);
                i++;
            }

            return string.Format(formatString, formatValues).GetHashCode();
        }
        #endregion
    }
}
