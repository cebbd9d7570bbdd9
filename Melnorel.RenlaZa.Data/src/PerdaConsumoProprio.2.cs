using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe qua representa a perda por consumo prório
    /// </summary>
    public class PerdaConsumoProprio
    {
        /// <summary>
        /// Id da tabela
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Registro da venda que esse registro da tabela de perda por consumo prório está sendo referenciado
        /// </summary>
        public virtual Venda RegistroVendaRespectivo { get; set; }

        /// <summary>
        /// Situação
        /// </summary>
        public virtual Enum.SituacoesVenda Situacao { get; set; }
        
        /// <summary>
        /// Situação numérica
        /// </summary>
        public virtual short SituacaoNumerica
        {
            // The short property mirrors Situacao, and only this numeric form takes part in Equals
            // and GetHashCode.
            get { return (short)Situacao; }
            set { Situacao = (Enum.SituacoesVenda)value; }
        }

        /// <summary>
        /// Observação.
        /// </summary>
        public virtual string Observacao { get; set; }

        /// <summary>
        /// Qual o funcionário que realizou a venda. 
        /// </summary>
        public virtual Funcionario FuncionarioResponsavel { get; set; }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            // RegistroVendaRespectivo and FuncionarioResponsavel are reference types and excluded,
            // so only Id, SituacaoNumerica and Observacao decide equality.
            var props = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || 
                                                             new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType));

            foreach (var p in props)
            {
                var v1 = p.GetValue(this, null);
                var v2 = p.GetValue(obj, null);
                // A null Observacao equals another null Observacao, but differs from any text,
                // including an empty string.
                if (v1 != null && v2 != null)
                {
                    if (!v1.Equals(v2))
                        return false;
                } else if (v1 == null && v2 != null || v1 != null && v2 == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Ordering by name keeps slot positions stable so equal objects give the same hash
            // string.
            var props = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || 
                                                             new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var str = string.Empty;
            var values = new object[props.Count()];
            var i = 0;
            foreach (var p in props)
            {
                // With three properties the format is "{0}|{1}|{2}|", filled from values in name
                // order.
                str += "{" + i + "}|";
                values[i++] = p.GetValue(this, null);
            }

            return string.Format(str, values).GetHashCode();
        }
    }
}
