using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Stock of one product at one storage location. Its reflected equality also reads the computed
    /// QuantidadeRealDisponivel, OrdemExposicaoEdicaoGrid and OrdemExposicaoAlterada, so typing an
    /// order in the grid changes Equals and GetHashCode.
    /// </summary>
    public class EstoqueProdutoLocal
    {
        public virtual int Id
        {
            get;
            set;
        }

        /// <summary>
        /// Indica com qual local de estoque está relacionado o produto com quantidade em estoque.
        /// </summary>
        public virtual LocalEstoque LocalEstoque
        {
            get;
            set;
        }

        /// <summary>
        /// Indica com qual produto está relacionado o registro.
        /// </summary>
        public virtual Produto Produto
        {
            get;
            set;
        }

        /// <summary>
        /// Quantidade de produto em estoque contabilizado no respectivo produto e local de estoque.
        /// </summary>
        public virtual Double Quantidade
        {
            get;
            set;
        }

        /// <summary>
        /// Quantidade de produto em estoque reservado por vendas realizadas (ainda não emitidas em NF) e ainda não confirmadas ou canceladas.
        /// Os movimentos de produtos que utilizarem a quantidade real disponível e entrarem em divergência significam que a movimentação deve ser recusada.
        /// </summary>
        public virtual Double QuantidadeReservada
        {
            get;
            set;
        }

        public virtual Double QuantidadeRealDisponivel
        {
            get
            {
                // Rounded to 3 places to drop double residue, so 10 - 2.35 yields 7.65. The result
                // goes negative when reservations exceed the quantity.
                return Math.Round(Quantidade - QuantidadeReservada, 3);
            }
        }

        /// <summary>
        /// Quantidade que deve haver na prateleira para operacionalização do produto no correspondente local de estoque.
        /// </summary>
        public virtual Double QuantidadeReposicao
        {
            get;
            set;
        }

        /// <summary>
        /// Indica a ordem de exposição do produto no respectivo local de estoque.
        /// </summary>
        public virtual short OrdemExposicao
        {
            get;
            set;
        }

        /// <summary>
        /// short.MinValue marks that nothing has been typed yet, so the grid value falls back to
        /// OrdemExposicao. Typing short.MinValue itself cannot be told apart from typing nothing.
        /// </summary>
        private short ordemExposicaoDigitadaGrid = short.MinValue;

        public virtual short OrdemExposicaoEdicaoGrid
        {
            get
            {
                if(ordemExposicaoDigitadaGrid == short.MinValue)
                    return OrdemExposicao;

                return ordemExposicaoDigitadaGrid;
            }
            set
            {
                if(ordemExposicaoDigitadaGrid == value) return;
                
                this.ordemExposicaoDigitadaGrid = value;
            }
        }
        public virtual Boolean OrdemExposicaoAlterada
        {
            get
            {
                // True only when a typed value differs from OrdemExposicao; typing the stored
                // number back yields false.
                return !(this.OrdemExposicao == this.OrdemExposicaoEdicaoGrid);
            }
        }

        /// <summary>
        /// Indica a quantidade contatada do produto no respectivo local de estoque.
        /// </summary>
        public virtual Double UltimaQtdContada
        {
            get;
            set;
        }

        /// <summary>
        /// Indica a data e hora da última contagem do produto no respectivo local de estoque.
        /// </summary>
        public virtual DateTime DataHoraUltimaContagem
        {
            get;
            set;
        }

        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            if (obj == null || obj.GetType() != this.GetType()) return false;

            // Double quantities are compared exactly. The typed grid order is compared through
            // OrdemExposicaoEdicaoGrid, since the private field is not reflected.
            foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] {
                typeof(string),
                typeof(DateTime), 
                typeof(TimeSpan)}.Contains(p.PropertyType)))
            {
                var valueThis = property.GetValue(this, null);
                var valueOther = property.GetValue(obj, null);

                if (valueThis != null && valueOther != null)
                {
                    if (valueThis.Equals(valueOther))
                        continue;
                    else
                        return false;
                }
                else
                {
                    if ((valueThis == null && valueOther != null) || (valueThis != null && valueOther == null))
                        return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] {
                typeof(string), 
                typeof(DateTime), 
                typeof(TimeSpan)}.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var format = String.Empty;
            var parms = new Object[properties.Count()];

            var i = 0;

            foreach (var prop in properties)
            {
                format += "{" + i + "}|";
                parms[i] = prop.GetValue(this, null);

                i += 1;
            }

            return String.Format(format, parms).GetHashCode();
        }
    }
}
