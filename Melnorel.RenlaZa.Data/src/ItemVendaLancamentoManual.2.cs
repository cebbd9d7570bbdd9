using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Representa um item que faz parte de uma venda de abastecimento manual que foi cadastrado de forma manual.
    /// </summary>
    public class ItemVendaLancamentoManual
    {
        #region Propriedades

        /// <summary>
        /// Obtém ou define o ID deste item, equivalente a chave primária desta entidade no banco de dados.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Obtém ou define o número deste item.
        /// </summary>
        public virtual int NumeroItem { get; set; }

        /// <summary>
        /// Obtém ou define o produto.
        /// </summary>
        public virtual Produto Produto { get; set; }

        /// <summary>
        /// Obtém ou define o serviço.
        /// </summary>
        public virtual Servico Servico { get; set; }

        /// <summary>
        /// Obtém ou define o bico.
        /// </summary>
        public virtual Bico Bico { get; set; }

        /// <summary>
        /// Obtém ou define o combustível.
        /// </summary>
        public virtual Combustivel Combustivel { get; set; }

        /// <summary>
        /// Obtém ou define a abastecida automática.
        /// </summary>
        public virtual AbastecimentoAutomacao Abastecimento { get; set; }

        /// <summary>
        /// Obtém ou define o abastecimento pendente.
        /// </summary>
        public virtual AbastecimentoPendente AbastecimentoPendente { get; set; }

        /// <summary>
        /// Obtém ou define a quantidade.
        /// </summary>
        public virtual double Quantidade { get; set; }

        /// <summary>
        /// Obtém ou define o preço unitário.
        /// </summary>
        public virtual double PrecoUnitario { get; set; }

        /// <summary>
        /// Obtém ou define o valor total.
        /// </summary>
        public virtual double ValorTotal { get; set; }

        /// <summary>
        /// Obtém ou define a venda de lançamento manual a qual o item pertence.
        /// </summary>
        public virtual VendaLancamentoManual VendaLancamentoManual { get; set; }

        /// <summary>
        /// Obtém ou define o tipo de tributação do item.
        /// </summary>
        public virtual Enum.TiposTributacaoItemVenda TipoTributacao { get; set; }

        /// <summary>
        /// Obtém ou define o tipo de tributação (numérico) do item.
        /// </summary>
        public virtual short TipoTributacaoNumerico
        {
            // The enum is stored through this short. The cast does not check the value, so an
            // undefined number becomes an undefined TipoTributacao without any error.
            get { return (short)TipoTributacao; }
            set { TipoTributacao = (Enum.TiposTributacaoItemVenda)value; }
        }

        /// <summary>
        /// Obtém ou define o percentual de imposto do item da venda de lançamento manual.
        /// </summary>
        public virtual double PercentualImposto { get; set; }

        /// <summary>
        /// Obtém ou define o código HASH do item no PAF-ECF.
        /// </summary>
        public virtual int HashCodePAFECF { get; set; }

        /// <summary>
        /// Obtém a data de emissão da nota fiscal.
        /// </summary>
        public virtual DateTime DataEmissao
        {
            get
            {
                // Without a parent sale the date is DateTime.MinValue. That value also takes part
                // in Equals and GetHashCode.
                if (this.VendaLancamentoManual != null)
                    return this.VendaLancamentoManual.DataEmissao;
                else
                    return DateTime.MinValue;
            }
        }
        #endregion Propriedades

        #region Construtores

        /// <summary>
        /// Construtor padrão
        /// </summary>
        public ItemVendaLancamentoManual() { }

        #endregion Construtores

        #region Métodos

        /// <summary>
        /// Obtém o código EAN13
        /// </summary>
        public virtual string CodigoFiscal
        {
            get
            {
                // The order is product, service, manual fuel, then automated fueling. The first
                // one that qualifies wins even if several are set. Product, service and fuel count
                // only when saved, that is, when their Id is above zero.
                if (Produto != null && Produto.Id > 0)
                    return CacheDados.ObterCodigoFiscalItem(Enum.TiposEntidadeItemVenda.Produto, Produto);
                if (Servico != null && Servico.Id > 0)
                    return CacheDados.ObterCodigoFiscalItem(Enum.TiposEntidadeItemVenda.Servico, Servico);
                if (Combustivel != null && Combustivel.Id > 0)
                    return CacheDados.ObterCodigoFiscalItem(Enum.TiposEntidadeItemVenda.AbastecimentoManual, Combustivel);
                // An automated fueling qualifies by a positive total, not by its Id, and its code
                // comes from that fueling's fuel.
                if (Abastecimento != null && Abastecimento.ValorTotal > 0)
                    return CacheDados.ObterCodigoFiscalItem(Enum.TiposEntidadeItemVenda.AbastecimentoAutomacao, Abastecimento.Combustivel);

                return string.Empty;
            }
        }

        /// <summary>
        /// Obtém a descrição do item
        /// </summary>
        public virtual string Descricao
        {
            get
            {
                // Uses the same conditions and order as CodigoFiscal, so the code and the
                // description always come from the same source.
                if (Produto != null && Produto.Id > 0)
                    return Produto.Descricao;
                if (Servico != null && Servico.Id > 0)
                    return Servico.Descricao;
                if (Combustivel != null && Combustivel.Id > 0)
                    return Combustivel.Descricao;
                if (Abastecimento != null && Abastecimento.ValorTotal > 0)
                    return Abastecimento.Combustivel.Descricao;

                return string.Empty;
            }
        }

        /// <summary>
        /// Obtém a sigla da unidade de medida para exibir no resumo da venda manual.
        /// </summary>
        public virtual string SiglaUnidadeMedida
        {
            get
            {
                // Here fuel is checked before product and service, unlike in CodigoFiscal and
                // Descricao. A fuel without a type falls back to "LT", and an automated fueling on
                // its own gives an empty unit.
                if (Combustivel != null && Combustivel.Id > 0)
                    return (Combustivel.Tipo != null ? Combustivel.Tipo.SiglaUnidadeMedida : "LT");
                if (Produto != null && Produto.Id > 0)
                    return Produto.SiglaUnidadeMedida;
                if (Servico != null && Servico.Id > 0)
                    return Servico.SiglaUnidadeMedida;

                return string.Empty;
            }
        }

        /// <summary>
        /// Determina se um objeto é igual a instância atual
        /// </summary>
        /// <param name="obj">O objeto a ser comparado com a instância atual</param>
        /// <returns></returns>
        public override bool Equals(Object obj)
        {
            #region Verifica se a instância, o outro objeto, e seus tipos são idênticos

            if (this == obj)
            {
                return true;
            }
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            #endregion Verifica se a instância, o outro objeto, e seus tipos são idênticos

            #region Verifica se cada propriedade dos objetos é igual (prevalece o valor primitivo, se o objeto não for primitivo utiliza o método Equals do próprio objeto)

            // Id, NumeroItem, Quantidade, PrecoUnitario, ValorTotal, TipoTributacaoNumerico,
            // PercentualImposto and HashCodePAFECF are compared. The getters DataEmissao,
            // CodigoFiscal, Descricao and SiglaUnidadeMedida are compared too, so a comparison
            // reads the parent sale and related entities and calls CacheDados. Entity references
            // and the enum are not compared directly.
            foreach (PropertyInfo propInfo in (from p in this.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Cast<PropertyInfo>()
                                               where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                               select p))
            {
                #region Trata os possíveis valores null dos objetos a serem comparados

                object valor1 = propInfo.GetValue(this, null);
                object valor2 = propInfo.GetValue(obj, null);

                if (valor1 != null && valor2 != null)
                {
                    // Strings are compared ordinally and case-sensitively, and dates by their
                    // ticks.
                    if (!valor1.Equals(valor2))
                        return false;
                }
                else if ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null))
                {
                    return false;
                }

                #endregion Trata os possíveis valores null dos objetos a serem comparados
            }

            #endregion Verifica se cada propriedade dos objetos é igual (prevalece o valor primitivo, se o objeto não for primitivo utiliza o método Equals do próprio objeto)

            #region Resultado

            //Se chegou até aqui, são iguais
            return true;

            #endregion Resultado
        }

        /// <summary>
        /// Retorna um código hash para esta instância
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            #region Ordena e acessa as propriedades, e gera um código hash

            // Uses the writable properties of the set compared in Equals, except Id, sorted by
            // name. Read-only getters that read related entities are left out, so saving the item
            // or editing a product's description does not change the hash.
            var propriedades = from p in this.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Cast<PropertyInfo>()
                               where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                               where p.CanWrite && p.Name != "Id"
                               orderby p.Name
                               select p;

            string mascara = string.Empty;

            object[] valores = new object[propriedades.Count()];

            int i = 0;

            foreach (PropertyInfo p in propriedades)
            {
                mascara += "{" + i + "}|";

                valores[i] = p.GetValue(this, null);

                i++;
            }

            return string.Format(mascara, valores).GetHashCode();

            #endregion Ordena e acessa as propriedades, e gera um código hash
        }

        #endregion Métodos
    }
}
