using System;
using System.Linq;
using System.Reflection;

using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// The Cartao entity.
    /// </summary>
    public class Cartao
    {
        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public virtual string Descricao { get; set; }

        /// <summary>
        /// Gets or sets the number of days receive.
        /// </summary>
        /// <value>
        /// The number of days receive.
        /// </value>
        public virtual int? NumeroDiasReceber { get; set; }

        /// <summary>
        /// Gets or sets the percentual taxa administradora.
        /// </summary>
        /// <value>
        /// The percentual taxa administradora.
        /// </value>
        public virtual double? PercentualTaxaAdministradora { get; set; }

        /// <summary>
        /// Gets or sets the valor custo operacao.
        /// </summary>
        /// <value>
        /// The valor custo operacao.
        /// </value>
        public virtual double? ValorCustoOperacao { get; set; }

        /// <summary>
        /// Gets or sets the libera data deposito.
        /// </summary>
        /// <value>
        /// The libera data deposito.
        /// </value>
        public virtual bool? LiberaDataDeposito { get; set; }

        /// <summary>
        /// Gets or sets the contra vale.
        /// </summary>
        /// <value>
        /// The contra vale.
        /// </value>
        public virtual bool? ContraVale { get; set; }

        /// <summary>
        /// Gets or sets the ativo.
        /// </summary>
        /// <value>
        /// The ativo.
        /// </value>
        public virtual bool? Ativo { get; set; }

        /// <summary>
        /// Gets or sets the bins.
        /// </summary>
        /// <value>
        /// The bins.
        /// </value>
        public virtual string Bins { get; set; }

        /// <summary>
        /// Gets or sets the id fornecedor rede administradora.
        /// </summary>
        /// <value>
        /// The id fornecedor rede administradora.
        /// </value>
        public virtual int IdFornecedorRedeAdministradora { get; set; }

        /// <summary>
        /// Gets or sets the gerenciador TEF.
        /// </summary>
        /// <value>
        /// The gerenciador TEF.
        /// </value>
        public virtual GerenciadorTEF GerenciadorTEF { get; set; }

        /// <summary>
        /// Gets or sets the conta corrente.
        /// </summary>
        /// <value>
        /// The conta corrente.
        /// </value>
        public virtual ContaCorrente ContaCorrente { get; set; }

        /// <summary>
        /// Stored as the enum; TipoOperacaoNumerico exposes the same value as a short.
        /// </summary>
        public virtual TiposCartao TipoOperacao { get; set; }

        public virtual int? IdPrazo { get; set; }

        public virtual int? RedeAdministradoraId { get; set; }

        public virtual int? BandeiraCartaoId { get; set; }

        public virtual bool? PermitirTrocoCartaoFrete { get; set; }

        /// <summary>
        /// Forneada a hora de mandar para o mobile
        /// </summary>
        public virtual short TipoOperacaoNumerico
        {
            get
            {
                // Cast to short so the value serialises as a number; values outside short range
                // would be truncated.
                return (short)TipoOperacao;
            }
            set
            {
                // Any short is accepted, even one with no matching TiposCartao member.
                TipoOperacao = (TiposCartao)value;
            }
        }

        public virtual int? NumeroDiasCarenciaVencimentoLote { get; set; }

        /// <summary>
        /// Stored as the enum; TipoCalculoDataDepositoNumerico exposes it as a short.
        /// </summary>
        public virtual TiposCalculoDataDepositoCartao TipoCalculoDataDeposito { get; set; }

        public virtual short TipoCalculoDataDepositoNumerico
        {
            get
            {
                return (short)TipoCalculoDataDeposito;
            }
            set
            {
                // Any short is accepted, even one with no matching enum member.
                TipoCalculoDataDeposito = (TiposCalculoDataDepositoCartao)value;
            }
        }

        /// <summary>
        /// Value equality over primitive, string, DateTime and TimeSpan properties of the exact
        /// same type; nullable fields, enums and references are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            // Nullable fields such as NumeroDiasReceber, Ativo or IdPrazo and enums such as
            // TipoOperacao are skipped, but the short TipoOperacaoNumerico still reflects
            // TipoOperacao.
            foreach (var prop in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object a = prop.GetValue(this, null);
                object b = prop.GetValue(obj, null);

                if (a != null && b != null)
                {
                    if (a.Equals(b))
                    {
                        continue;
                    }

                    return false;
                }

                // Exactly one side null means unequal; both null counts as a match.
                if (a == null && b != null || a != null && b == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Hash over the same property set as Equals, ordered by name so equal objects give equal
        /// hashes.
        /// </summary>
        public override int GetHashCode()
        {
            var props = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string fStr = string.Empty;
            object[] fObj = new object[props.Count()];
            int count = 0;

            foreach (var prop in props)
            {
                // Builds "{0}|{1}|..." with one slot per property.
                fStr += "{" + count + "}|";
                fObj[count] = prop.GetValue(this, null);
                count = count + 1;
            }

            return string.Format(fStr, fObj).GetHashCode();
        }
    }
}
