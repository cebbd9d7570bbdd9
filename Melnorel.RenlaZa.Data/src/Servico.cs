/*
 * Describes a sellable service with its commission, cash, term and promotional prices, and the
 * data needed for the municipal service tax (ISSQN). Several read-only properties work out fiscal
 * values each time they are read. The applicable rate and CNAE fall back to company-wide values in
 * CacheDados. The rounding indicator comes from the profiles loaded in LeituraPerfis. The
 * situation code is built from the tax type and the applicable rate. Equality and hashing walk the
 * public simple-typed properties by reflection, so these derived getters also run, and read that
 * shared state, on every comparison.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Servico
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual double ValorComissao { get; set; }
        public virtual double PercentualComissao { get; set; }
        public virtual double PrecoVendaVista { get; set; }
        public virtual double PrecoVendaPrazo { get; set; }
        public virtual double PrecoVendaPromocao { get; set; }
        public virtual bool Ativo { get; set; }
        public virtual ServicoNivel1 ServicoNivel1 { get; set; }
        public virtual int? CodigoTicketTefDedicado { get; set; }
        public virtual string CodigoTicketTefDiscado { get; set; }
        /// <summary>
        /// Indica a classificação tributária do produto.
        /// </summary>
        public virtual TiposTributacaoItemVenda TipoTributacao { get; set; }
        /// <summary>
        /// Tipo Tributação sendo tratado em Numerico
        /// </summary>
        public virtual short TipoTributacaoNumerico
        {
            // Numeric view of TipoTributacao: both accessors go through the enum, so the two
            // always agree, and the cast in the setter accepts any number without checking that it
            // names a defined member.
            get { return (short)TipoTributacao; }
            set { TipoTributacao = (TiposTributacaoItemVenda)value; }
        }
        /// <summary>
        /// Conforme tabela CST da RFB referente a PIS, alíquota aplicável no cadastro do produto.
        /// </summary>
        public virtual CSTPisCofins CSTPisCofins { get; set; }
        /// <summary>
        /// Tipo CST sendo tratado em Numerico
        /// </summary>
        public virtual int CSTPisCofinsNumerica
        {
            get { return (int)CSTPisCofins; }
            set { CSTPisCofins = (CSTPisCofins)value; }
        }
        /// <summary>
        /// Indica qual o HashCode gerado pelo Programa de Registro. Campo usado no SpedPisCofins
        /// </summary>
        public virtual int HashCodePAFECF { get; set; }


        public virtual string CodigoNBS { get; set; }

        public virtual string CNAE { get; set; }

        public virtual ListaServicos ListaServicos { get; set; }

        public virtual string DescricaoTipoServicoNivel1
        {
            get
            {
                // With no group assigned the property yields an empty string, never null.
                if (ServicoNivel1 == null)
                    return string.Empty;
                return ServicoNivel1.Descricao;
            }
        }

        /// <summary>
        /// Indica se o Imposto deve ser truncado/desprezado na Venda (Preco() / Agregacao) ("T")
        ///  ou arredondado ("A").<br />
        /// No momento da Venda, caso exista alguma fração de casa decimal depois das casas decimais
        /// de apresentação do Imposto no cupom (duas), ela pode ser desprezada ("T"); ou caso seja
        /// arredondada para cima quando seu valor for maior ou igual a 0,005 ("A").
        /// </summary>
        public virtual string IAT
        {
            get
            {
                // Truncation is the default while the profiles are not loaded.
                var result = "T";
                if (LeituraPerfis.PerfisCarregados)
                {
                    var IATEstado = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IndicadorArredondamentoTruncamentoValoresIAT);
                    // Only a profile value of exactly "0" selects rounding; any other value keeps
                    // "T".
                    result = (IATEstado == "0" ? "A" : "T");
                }
                return result;
            }
        }


        /// <summary>
        /// Unidade de Medida Padrão do serviço.
        /// </summary>
        public virtual string SiglaUnidadeMedida
        {
            get
            {
                // Every service reports "UN"; there is no stored unit to override it.
                return "UN";
            }
        }

        /// <summary>
        /// Código da Situação Tributária do serviço conforme o tipo de tributação do ISSQN.
        /// </summary>
        public virtual string CodigoSituacaoTributaria
        {
            get
            {
                // The checks run in order: the three fixed types map to two-letter codes before
                // any rate is looked at, so a non-incident, substituted or exempt service never
                // gets an "S" code, even with a rate set.
                if (TipoTributacao == TiposTributacaoItemVenda.NaoIncidenteISS)
                    return "NN";
                if (TipoTributacao == TiposTributacaoItemVenda.SubstituidoISS)
                    return "FF";
                if (TipoTributacao == TiposTributacaoItemVenda.IsentoISS)
                    return "II";
                // Example: TributadoISS with PercentualISSQN 5 gives "S05.00". The format pads to
                // two integer digits and two decimals, and the separator follows the current
                // culture.
                if (TipoTributacao == TiposTributacaoItemVenda.TributadoISS)
                    return "S" + PercentualISSQNAplicavel.ToString("00.00");
                // Any other tax type still yields a taxed code when the applicable rate, own or
                // company default, is positive; with neither it falls back to "II".
                if (PercentualISSQNAplicavel > 0)
                    return "S" + PercentualISSQNAplicavel.ToString("00.00");
                return "II";
            }
        }

        /// <summary>
        /// Alíquota do Imposto sobre Serviços de Qualquer Natureza – ISSQN incidente sobre o serviço
        /// </summary>
        public virtual double PercentualISSQN { get; set; }

        /// <summary>
        /// Alíquota do Imposto sobre Serviços de Qualquer Natureza – ISSQN que será utilizada
        /// </summary>
        public virtual double PercentualISSQNAplicavel
        {
            get
            {
                // Only a positive rate of the service itself wins; 0 or a negative value falls
                // back to the company default, e.g. 0 with a default of 2 gives 2.
                if (PercentualISSQN > 0)
                    return PercentualISSQN;
                return CacheDados.PercentualISSPadraoEmpresa;
            }
        }

        /// <summary>
        /// Código de Classificação Nacional de Atividade Econômica – CNAE assoviado ao serviço.
        /// </summary>
        public virtual string CNAEAplicavel
        {
            get
            {
                // The service's own CNAE is used trimmed when present; otherwise the company CNAE
                // from CacheDados, also trimmed.
                if (!Util.IsNullOrEmpty(CNAE))
                    return CNAE.Trim();
                return CacheDados.CNAEEmpresa.Trim();
            }
        }

        public virtual NaturezaOperacaoISSQN NaturezaOperacaoISSQN { get; set; }

        public virtual short NaturezaOperacaoISSQNNumerico
        {
            get { return (short)NaturezaOperacaoISSQN; }
            set { NaturezaOperacaoISSQN = (NaturezaOperacaoISSQN) value; }
        }


        /// <summary>
        /// Only public properties of primitive, string, DateTime or TimeSpan type are compared.
        /// Nullable ones such as CodigoTicketTefDedicado, the enum properties and ServicoNivel1 and
        /// ListaServicos are skipped, but the tax types still take part through their numeric
        /// companions. Derived getters such as IAT and CNAEAplicavel are evaluated on both sides.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj) 
                return true;

            // Não pode ser comparado com Null, e deve ter o mesmo tipo da Classe
            if (obj == null || obj.GetType() != this.GetType()) 
                return false;

            // Pega as propriedades da classe
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>();

            // Compara valor de campos referentes a tipos primitivos
            foreach (var property in properties.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                // Prices and rates are doubles compared with Equals, so they must match exactly.
                var value = property.GetValue(this, null);
                var otherValue = property.GetValue(obj, null);

                if (value != null && otherValue != null)
                {
                    if (value.Equals(otherValue))
                        continue;
                    else
                        return false;
                }
                else if (value == null && otherValue == null)
                    continue;
                else if ((value == null && otherValue != null) || (value != null && otherValue == null))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Hashes a text built from the same kind of properties Equals compares, sorted by name so
        /// the order does not depend on reflection; a change in profile or cache data behind the
        /// derived ones also changes the hash.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var simpleProperties = from p in properties.Cast<PropertyInfo>()
                                   where p.PropertyType.IsPrimitive
                                   || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                   orderby p.Name
                                   select p;

            string formatString = string.Empty;
            object[] formatParams = new object[simpleProperties.Count()];
            int i = 0;
            foreach (var simpleProperty in simpleProperties)
            {
                // For n properties the format becomes "{0}|{1}|...", one slot and separator per
                // value.
                formatString += "{" + i.ToString() + "}|";
                formatParams[i] = simpleProperty.GetValue(this, null);
                i++;
            }

            // Null strings format as empty, and numbers use the current culture.
            int hashReturn = string.Format(formatString, formatParams).GetHashCode();

            return hashReturn;
        }
    }
}
