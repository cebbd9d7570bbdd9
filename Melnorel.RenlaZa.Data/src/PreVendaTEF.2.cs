using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Representação dos dados de uma pré-VendaTEF
    /// </summary>
    public class PreVendaTEF
    {
        /// <summary>
        /// Identificador da pré-VendaTEF
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Número do terminal
        /// </summary>
        public virtual Int32 NumeroTerminal { get; set; }

        /// <summary>
        /// Data e hora o início da operação da pré-venda
        /// </summary>
        public virtual DateTime DataHoraCPU { get; set; }

        /// <summary>
        /// Situação do objeto de pre-venda TEF
        /// </summary>
        public virtual StatusPreVendaTEF Situacao { get; set; }

        /// <summary>
        /// Valor numérico que representa a situação da pré-VendaTEF
        /// </summary>
        public virtual Int16 SituacaoNumerica
        {
            // Numeric mirror of Situacao. Setting it replaces the enum value directly.
            get
            {
                return (short)Situacao;
            }
            set
            {
                Situacao = (StatusPreVendaTEF)value;
            }
        }

        /// <summary>
        /// Itens da prevenda TEF
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<ItemPreVendaTEF> Itens { get; set; }

        /// <summary>
        /// Dados do cartão para pagamento
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<DetalhePagamentoCartao> PagamentosComCartao { get; set; }

        /// <summary>
        /// Número do PDV de acesso/criação dessa pré-VendaTEF
        /// </summary>
        public virtual Int32 NumeroPDVImpressao { get; set; }

        /// <summary>
        /// Documento do Pré comprovante
        /// </summary>
        public virtual Int32 NumeroDocImpresso { get; set; }

        /// <summary>
        /// Se true, ao confirmar essa venda os cartões serão timbrados como administrativos
        /// </summary>
        public virtual Boolean OperacaoAdministrativa { get; set; }

        /// <summary>
        /// Flag que indica se a transacao pendente foi confirmada
        /// </summary>
        public virtual Boolean TransacaoTEFConfirmada { get; set; }

        /// <summary>
        /// CPF CNPJ do cliente
        /// </summary>
        public virtual String CPFCNPJCliente { get; set; }

        /// <summary>
        /// Atendente/Caixa do PreVendaTEF
        /// </summary>
        public virtual Funcionario Atendente { get; set; }

        /// <summary>
        /// Guarda a indicação se foi optado por imprimir o recibo para o cliente na
        /// rede POS ou não
        /// </summary>
        public virtual Boolean ImpressaoViaPOS { get; set; }

        /// <summary>
        /// Armazena o comprovante do pagamento efetuado
        /// </summary>
        public virtual String TextoDocumentoFiscal { get; set; }

        /// <summary>
        /// Flag que indica se a PréVendaTEF obteve autorização efetuando os pagamentos
        /// e fechado totalmente a Venda.
        /// </summary>
        public virtual Boolean Finalizado { get; set; }

        /// <summary>
        /// Calcula o valor total da soma dos itens do pré-venda
        /// </summary>
        public virtual double ValorTotal
        {
            // Recomputed on every read from Itens. An empty set gives 0, and Itens must not be
            // null.
            get
            {
                double vTotal = 0;

                foreach (var p in Itens)
                {
                    // Rounds to 2 decimals after each addition, so binary floating-point error
                    // does not build up. For example, 0.1 + 0.2 gives 0.3, not
                    // 0.30000000000000004.
                    vTotal = Math.Round(vTotal + p.ValorTotal, 2);
                }

                return vTotal;
            }
        }

        /// <summary>
        /// NIDTransacao TEF para identificação da PreVendaTEF nas consultas de transação TEF
        /// </summary>
        public virtual int NIDTransacaoTEF { get; set; }

        /// <summary>
        /// Construtor
        /// </summary>
        public PreVendaTEF()
        {
            // Both sets start empty and keep insertion order.
            this.Itens = new OrderedSet<ItemPreVendaTEF>();
            this.PagamentosComCartao = new OrderedSet<DetalhePagamentoCartao>();
        }

        #region Equals e GetHashCode
        /// <summary>
        /// Compares primitive, string and DateTime properties. This includes ValorTotal, so
        /// comparing walks Itens.
        /// </summary>
        public override Boolean Equals(Object obj)
        {

            if (this == obj)
            {
                return true;
            }

            // The types must match exactly.
            if ((obj == null) || (obj.GetType() != this.GetType()))
            {
                return false;
            }

            foreach (PropertyInfo propertyInfo in this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))).ToList())
            {
                Object objVal1 = propertyInfo.GetValue(this, null);
                Object objVal2 = propertyInfo.GetValue(obj, null);

                // Two nulls count as equal. A null on only one side means not equal.
                if (objVal1 != null && objVal2 != null)
                {
                    if (objVal1.Equals(objVal2))
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if ((objVal1 == null && objVal2 != null) || (objVal1 != null && objVal2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Hashes the "|"-joined values of those properties, sorted by name. ValorTotal is
        /// included, so adding an item changes the hash.
        /// </summary>
        public override int GetHashCode()
        {
            IOrderedEnumerable<PropertyInfo> orderedProperties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))).OrderBy(p => p.Name);

            String stringFormat = String.Empty;
            Object[] vlrProperties = new Object[orderedProperties.Count()];
            Int32 contadorTokenFormat = 0;
            foreach (PropertyInfo propertyInfo in orderedProperties)
            {
                stringFormat += "{" + contadorTokenFormat.ToString() + "}" + "|";
                vlrProperties[contadorTokenFormat] = propertyInfo.GetValue(this, null);
                contadorTokenFormat++;
            }

            return string.Format(stringFormat, vlrProperties).GetHashCode();
        }
        #endregion        
    }
}
