/*
 * Records one cash movement of a till. It carries the amount, the ECF and CPU timestamps, the PDV
 * number, the operator, the account, the drawer, and the COO numbers of the day's last sale and
 * last credit or debit slip. Equality and hashing are computed by reflection over the scalar
 * properties only, so the linked Caixa, Funcionario, ContaCorrente and ECF objects and the
 * ModalidadeCaixa value never take part. Equals and GetHashCode walk the same property set, which
 * keeps them consistent: records with the same scalar values always produce the same hash.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// --
    /// <para>Linked to Module: [RenlaZa] > Gaveta.</para>
    /// <para>ID: 0xC003F</para>
    /// </summary>
    public class MovimentoCaixa
    {
        #region CONSTRUCTORS
        public MovimentoCaixa() { }
        #endregion

        #region PROPERTIES

        /// <summary>
        /// --
        /// <para>ID único do movimento.</para>
        /// <para>[MOVIMENTO_CAIXA].[CXM_ID_MOVIMENTO]</para>
        /// <para>Type: Int32</para>
        /// <para>Chave Primária</para>
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// --
        /// <para>Data do movimento do ECF.</para>
        /// <para>[MOVIMENTO_CAIXA].[CXM_DATA_MOVIMENTO_ECF]</para>
        /// <para>Type: Date</para>
        /// </summary>
        public virtual System.DateTime DataMovimentoECF { get; set; }

        /// <summary>
        /// --
        /// <para>Caixa que gerou o movimento.</para>
        /// <para>[MOVIMENTO_CAIXA].[CXM_CAIXA_ORIGEM]</para>
        /// <para>Type: char unique(16) </para>
        /// </summary>
        public virtual Caixa Caixa { get; set; }
        
        /// <summary>
        /// --
        /// <para>Data e hora do movimento.</para>
        /// <para>[MOVIMENTO_CAIXA].[CXM_DATA_HORA_CPU]</para>
        /// <para>Type: datetime</para>
        /// </summary>
        public virtual System.DateTime DataHoraCPU { get; set; }
        
        /// <summary>
        /// --
        /// <para>Valor do movimento.</para>
        /// <para>[MOVIMENTO_CAIXA].[CXM_VALOR]</para>
        /// <para>Type: Numeric(12,2)</para>
        /// </summary>
        public virtual double Valor { get; set; }
        
        /// <summary>
        /// --
        /// <para>Funcionário que gerou o movimento.</para>
        /// <para>[MOVIMENTO_CAIXA].[CXM_OPERADOR]</para>
        /// <para>Type: Int32</para>
        /// </summary>
        public virtual Funcionario Funcionario { get; set; }

        /// <summary>
        /// --
        /// <para>Conta corrente do movimento.</para>
        /// <para>[MOVIMENTO_CAIXA].[CXM_CONTA]</para>
        /// <para>Type: Int32</para>
        /// </summary>
        public virtual ContaCorrente ContaCorrente { get; set; }
        
        /// <summary>
        /// --
        /// <para>Observação sobre o movimento.</para>
        /// <para>[MOVIMENTO_CAIXA].[CXM_OBSERVACAO]</para>
        /// <para>Type: varchar(252)</para>
        /// </summary>
        public virtual string Observacao { get; set; }

        /// <summary>
        /// --
        /// <para>Número do PDV de onde o movimento foi gerado.</para>
        /// <para>[MOVIMENTO_CAIXA].[CXM_PDV_ORIGEM]</para>
        /// <para>Type: smallint</para>
        /// </summary>
        public virtual short NumeroPDVOrigem { get; set; }
        
        /// <summary>
        /// --
        /// <para>Modalidade do movimento: (M)anual ou (R)etaguarda.</para>
        /// <para>[MOVIMENTO_CAIXA].[CXM_MODALIDADE]</para>
        /// <para>Type: char(1)</para>
        /// </summary>
        public virtual ModalidadeCaixa ModalidadeCaixa { get; set; }
        
        /// <summary>
        /// --
        /// <para>ECF que gerou o movimento.</para>
        /// <para>[MOVIMENTO_CAIXA].[CXM_NUMERO_CAIXA]</para>
        /// <para>Type: Int32</para>
        /// </summary>
        public virtual ECF ECF { get; set; }

        /// <summary>
        /// --
        /// <para>Número da COO do último cupom de venda do dia.</para>
        /// <para>[MOVIMENTO_CAIXA].[CXM_NUMERO_COO]</para>
        /// <para>Type: Int32</para>
        /// </summary>
        public virtual int NumeroCOO { get; set; }
        
        /// <summary>
        /// --
        /// <para>Número da COO do último cupom de crédito ou débito do dia. </para>
        /// <para>[MOVIMENTO_CAIXA].[CXM_COO_CONF]</para>
        /// <para>Type: Int32</para>
        /// </summary>
        public virtual int NumeroCONF { get; set; }
        #endregion PROPERTIES

        #region METHODS
        /// <summary>
        /// Compares Id, DataMovimentoECF, DataHoraCPU, Valor, Observacao, NumeroPDVOrigem,
        /// NumeroCOO and NumeroCONF, and returns false at the first difference. Valor is a double
        /// and is compared exactly, so an amount summed as 0.1 + 0.2 does not equal one stored as
        /// 0.3. Two movements that differ only in operator, account, ECF or modality compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // Subclass and base-class instances never compare equal, because the runtime types
            // must match exactly.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Public |
                                                     System.Reflection.BindingFlags.Instance).Cast<System.Reflection.PropertyInfo>()
                                                                                             .Where(p => p.PropertyType.IsPrimitive ||
                                                                                                         new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType));

            foreach (var p in properties)
            {
                var thisValue = p.GetValue(this);
                var objValue = p.GetValue(obj);

                // When both values are null they count as equal and the loop moves on; a null on
                // only one side ends the comparison with false.
                if (thisValue != null)
                {
                    if (!thisValue.Equals(objValue))
                    {
                        return false;
                    }
                }
                else if (objValue != null || (thisValue != null && objValue == null))
                {
                    return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Hashes a bar-separated text of the scalar values in property-name order. For example,
        /// DataHoraCPU comes before Id and Valor comes last. Because Id and the amounts are part of
        /// it, saving or editing a movement changes its hash.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Public |
                                                     System.Reflection.BindingFlags.Instance).Cast<System.Reflection.PropertyInfo>()
                                                                                             .Where(p => p.PropertyType.IsPrimitive ||
                                                                                                         new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))
                                                                                             .OrderBy(p => p.Name);

            var strSomaPropriedades = string.Empty;
            var strParametrosFormatacao = new object[properties.Count()];
            var ix = 0;
            foreach (var p in properties)
            {
                // The doubled braces produce literal braces around the index, so after three
                // properties the pattern reads "{0}|{1}|{2}|".
                strSomaPropriedades = $"{strSomaPropriedades}{{{ix}}}|";
                strParametrosFormatacao[ix] = p.GetValue(this);
                ix++;
            }

            // Values are formatted with the current culture, so under a Brazilian culture a Valor
            // of 10.5 appears as "10,5". Nulls appear as empty segments.
            var hashCode = string.Format(strSomaPropriedades, strParametrosFormatacao).GetHashCode();

            return hashCode;
        }
        #endregion METHODS
    }
}
