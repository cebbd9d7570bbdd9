using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data {
    /// <summary>
    /// Classe de ProdutoNivel2 (Sub Nivel Produtos)
    /// </summary>
    public class ProdutoNivel2 {
        //Propriedades ------------------------------
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }

        public virtual ProdutoNivel1 ProdutoNivel1 { get; set; }

        /// <summary>
        /// LEI : Fazer Leitura do COdigo de Barra de Entrada do Sub Nivel de Produto no Momento da Venda
        /// </summary>
        public virtual bool ExigirLeituraCodigoBarrasNaVenda { get; set; }

        /// <summary>
        /// RESTCRED : COntrola Restrição ao Fechamento de Crédito durante a Venda (S ou N)
        /// </summary>
        public virtual bool BloquearVendaComCartaoCredito { get; set; }

        /// <summary>
        /// RESTDEB : COntrola Restrição ao Fechamento Debito durante a Venda (S ou N)
        /// </summary>
        public virtual bool BloquearVendaComCartaoDebito { get; set; }

        /// <summary>
        /// RESTCREP : COntrola Restrição ao Fechamento Credito Parcelado durante a Venda (S ou N)
        /// </summary>
        public virtual bool BloquearVendaComCartaoParcelado { get; set; }

        /// <summary>
        /// Fila de impressão para o setor de produto nivel 2 (Fila de Preparo e Caixa)
        /// </summary>
        public virtual FilaImpressao FilaImpressao { get; set; }

        /// <summary>
        /// CONTA_CONT_REV : Conta Contabil a Creditar Revenda (Central Contábil)
        /// </summary>
        public virtual int? IdContaContabilCreditoRevenda { get; set; }

        /// <summary>
        /// CONTA_CONT_CON_AMOTI : Conta Contabil a Creditar Consumo Amortizável (Central Contábil)
        /// </summary>
        public virtual int? IdContaContabilCreditoConsumo { get; set; }

        /// <summary>
        /// CONTA_CONT_ATI_IMOBILI : Conta Contabil a Creditar Ativo Imobilizado (Central Contábil)
        /// </summary>
        public virtual int? IdContaContabilCreditoAtivo { get; set; }

        /// <summary>
        /// CONTA_CONT_CEST_BASICA : Conta Contabil a Creditar Cesta Basica (Central Contábil)
        /// </summary>
        public virtual int? IdContaContabilCreditoCestaBasica { get; set; }

        /// <summary>
        /// Only Id, Descricao and the four Bloquear/Exigir booleans are compared. The category
        /// reference, FilaImpressao and the nullable accounting account Ids are ignored.
        /// </summary>
        public override bool Equals(object obj) {
            if (this == obj)
                return true;
            if (obj == null || obj.GetType() != this.GetType()) {
                return false;
            }
            // The int? account Ids are Nullable<int>, which is not primitive, so they fall outside
            // this filter.
            foreach (PropertyInfo prop in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))) {
                object value1 = prop.GetValue(this, null);
                object value2 = prop.GetValue(obj, null);

                if (value1 != null && value2 != null) {
                    if (!value1.Equals(value2)) {
                        return false;
                    }
                } else if((value1 == null && value2 != null) || (value1 != null && value2 == null)) {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode() {
            // The hash mirrors the Equals fields sorted by name, so two instances differing only
            // in an account Id hash the same.
            var props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            int j = 0;
            object[] obj = new object[props.Count()];
            string str = string.Empty;
            foreach (var prop in props) {
                str = str + "{" + j.ToString() + "}|";
                obj[j] = prop.GetValue(this, null);
                j++;
            }
            return string.Format(str, obj).GetHashCode();
        }
    }
}
