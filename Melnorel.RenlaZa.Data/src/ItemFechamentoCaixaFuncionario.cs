using System;
using Iesi.Collections.Generic;
using WBData = Melnorel.RenlaZa.Data.Enum;
using System.Windows.Media;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Payment line of an employee's till closing. Equality and hash use only primitive, string,
    /// DateTime and TimeSpan public properties, so Funcionario and Cartao never take part in them.
    /// </summary>
    public class ItemFechamentoCaixaFuncionario
    {
        #region Propriedades

        /// <summary>
        /// Identificador gerado no Banco de Dados.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Funcionário que está realizando o fechamento.
        /// </summary>
        public virtual Funcionario Funcionario { get; set; }

        /// <summary>
        /// Forma de Pagamento na qual a venda foi efetuada.
        /// </summary>
        public virtual WBData.FormasPagamentoFechamentoCaixa FormaPagamentoFechamentoCaixa { get; set; }
        /// <summary>
        /// Numeric view of the enum for persistence; any Int16 is accepted by the cast, and a value
        /// with no enum member yields an empty DescricaoFormaPgto.
        /// </summary>
        public virtual Int16 FormaPagamentoFechamentoCaixaNumerico
        {
            get { return (Int16)FormaPagamentoFechamentoCaixa; }
            set { FormaPagamentoFechamentoCaixa = (WBData.FormasPagamentoFechamentoCaixa)value; }
        }

        /// <summary>
        /// Cartão utilizado na forma de pagamento de venda, caso ela seja informada.
        /// </summary>
        public virtual Cartao Cartao { get; set; }

        /// <summary>
        /// Valor da forma de pagamento informada.
        /// </summary>
        public virtual double Valor { get; set; }
        
        /// <summary>
        /// Descrição da Forma de Pagamento que é apresentada no Fechamento de Caixa.
        /// </summary>
        public virtual String DescricaoFormaPgto
        {
            get
            {
                // A card with Id 0 or less counts as absent, so an unsaved card falls back to the
                // payment-form text.
                if (this.Cartao != null && this.Cartao.Id > 0)
                    return Cartao.Descricao;
                else
                {
                    // Payment forms without a case below give an empty description, not an error.
                    string descricao = string.Empty;
                    switch (FormaPagamentoFechamentoCaixa)
                    {
                        case global::Melnorel.RenlaZa.Data.Enum.FormasPagamentoFechamentoCaixa.Dinheiro:
                            descricao = "Dinheiro";
                            break;
                        case global::Melnorel.RenlaZa.Data.Enum.FormasPagamentoFechamentoCaixa.ChequeAVista:
                            descricao = "Cheque à vista";
                            break;
                        case global::Melnorel.RenlaZa.Data.Enum.FormasPagamentoFechamentoCaixa.ChequePreDatado:
                            descricao = "Cheque pré-datado";
                            break;
                        case global::Melnorel.RenlaZa.Data.Enum.FormasPagamentoFechamentoCaixa.NotaPrazo:
                            descricao = "Nota a Prazo (Requisições)";
                            break;
                        case global::Melnorel.RenlaZa.Data.Enum.FormasPagamentoFechamentoCaixa.CartaFrete:
                            descricao = "Carta Frete";
                            break;
                        case global::Melnorel.RenlaZa.Data.Enum.FormasPagamentoFechamentoCaixa.Despesa:
                            descricao = "Despesa";
                            break;

                    }
                    return descricao;
                }
            }
        }

        /// <summary>
        /// Propriedade que informa se o campo de valor deve ser editável na tela.
        /// </summary>
        public virtual bool ValorEditavel
        {
            get
            {
                // NotaPrazo and CartaFrete values are not typed in on screen, so only these two
                // are read-only.
                if (FormaPagamentoFechamentoCaixa == global::Melnorel.RenlaZa.Data.Enum.FormasPagamentoFechamentoCaixa.NotaPrazo ||
                    FormaPagamentoFechamentoCaixa == global::Melnorel.RenlaZa.Data.Enum.FormasPagamentoFechamentoCaixa.CartaFrete)
                    return false;
                else
                    return true;
            }
            // Empty setter only lets bindings assign without error; the value is always derived
            // from FormaPagamentoFechamentoCaixa.
            set { }
        }

        /// <summary>
        /// Cor de Background do item na tela
        /// </summary>
        public virtual SolidColorBrush BackgroundColor
        {
            get
            {
                // Follows ValorEditavel, so read-only lines show in light gray and the rest in
                // white.
                if (ValorEditavel)
                    return Brushes.White;
                else
                    return Brushes.LightGray;
            }
        }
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
            // Exact runtime type is required, so a subclass instance never equals its base
            // instance.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            // Enum, double and Int16 properties count as primitive here, so
            // FormaPagamentoFechamentoCaixa and its numeric twin are both compared; computed
            // string properties like DescricaoFormaPgto are compared too.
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
            // Ordering by name keeps the joined string stable regardless of reflection order, so
            // equal objects build the same text.
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string formatString = string.Empty;
            object[] formatValues = new object[props.Count()];
            int i = 0;

            foreach (var propertyInfo in props)
            {
                // Builds one placeholder per property, e.g. three properties give "{0}|{1}|{2}|";
                // the separator keeps adjacent values from merging.
                formatString += "{" + i + "}|";
                formatValues[i] = propertyInfo.GetValue(this, null);
                i++;
            }

            // Null values format as empty text; the result hashes the joined string, so a change
            // to any compared property changes the hash.
            return string.Format(formatString, formatValues).GetHashCode();
        }
        #endregion
    }
}
