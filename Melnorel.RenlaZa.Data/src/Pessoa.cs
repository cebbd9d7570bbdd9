/*
 * Pessoa is the shared record for customers and other parties: identity and tax data, the linked
 * individual or company detail, the address, phone, e-mail and parameter sets, and credit-control
 * state. Most credit rules are computed on read through LerParametro, which takes the person's own
 * parameter value when present and otherwise the default from CacheDados, always trimmed and
 * lowercased. The credit checks also compare stored dates against
 * CacheDados.UltimoCaixa.DataMovimento, so their answers depend on the last cash session loaded.
 * SituacaoGeralCreditoOK combines authorization, overdue-note suspension, limit balances and limit
 * dates into one verdict.
 */
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Representa o objeto Pessoa
    /// </summary>
    public class Pessoa
    {
        #region Propriedades Persistentes
        /// <summary>
        /// Representa o Id da Pessoa na base.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Representa o Código da Pessoa, código de célula.
        /// </summary>
        public virtual int Codigo { get; set; }

        /// <summary>
        /// Representa o Nome da Pessoa, podendo ser o Nome de uma Pessoa Física ou a Razão de uma Pessoa Jurídica.
        /// </summary>
        public virtual string Nome { get; set; }

        /// <summary>
        /// Representa o Tipo da pessoa, "F" para Física e "J" para Jurídica.
        /// </summary>
        public virtual string TipoPessoa { get; set; }

        /// <summary>
        /// Representa o Número do CPF ou CNPJ.
        /// </summary>
        public virtual string NumeroCPFCNPJ { get; set; }

        /// <summary>
        /// Representa o Número do RG (caso a Pessoa for Física) e da Inscrição Estadual (caso a Pessoa for Jurídica)
        /// </summary>
        public virtual string NumeroRGIE { get; set; }

        /// <summary>
        /// Determina se é contribuinte de ICMS.
        /// </summary>
        public virtual bool ContribuinteICMS { get; set; }

        /// <summary>
        /// Determina se foi a Pessoa está ativa.
        /// </summary>
        public virtual bool Ativo { get; set; }

        /// <summary>
        /// Representa a Observação da Pessoa.
        /// </summary>
        public virtual string Observacao { get; set; }

        /// <summary>
        /// Representa uma Mensagem do Operador da Pessoa.
        /// </summary>
        public virtual string MensagemOperador { get; set; }

        /// <summary>
        /// Representa a Data que a Pessoa foi Incluida.
        /// </summary>
        public virtual DateTime? DataIncluido { get; set; }

        /// <summary>
        /// Representa a Data que o registro da Pessoa foi alterado.
        /// </summary>
        public virtual DateTime? DataAlterado { get; set; }

        /// <summary>
        /// Representa o Grupo de Preço, parte da tabela que liga Pessoa a um Grupo de Preço específico.
        /// </summary>
        public virtual GrupoPreco GrupoPreco { get; set; }

        /// <summary>
        /// Representa a parte da tabela que liga Pessoa a uma Pessoa Física específica.
        /// </summary>
        public virtual PessoaFisica Fisica { get; set; }

        /// <summary>
        /// Representa a parte da tabela que liga Pessoa a uma Pessoa Jurídica específica.
        /// </summary>
        public virtual PessoaJuridica Juridica { get; set; }

        /// <summary>
        /// Representa a parte da tabela que liga Pessoa a uma PosicaoCredito específica.
        /// </summary>
        public virtual PosicaoCredito PosicaoCredito { get; set; }

        /// <summary>
        /// Representa os Parâmetros da Pessoa.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<ValorParametroPessoa> Parametros { get; set; }

        /// <summary>
        /// Representa a lista de Endereços da Pessoa.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<Endereco> Enderecos { get; set; }

        /// <summary>
        /// Representa a lista de Telefones da Pessoa.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<Telefone> Telefones { get; set; }

        /// <summary>
        /// Representa a lista de Emails da Pessoa.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<Email> Emails { get; set; }

        /// <summary>
        /// Representa o Prazo, se por ventura a Pessoa for estiver associada com um Prazo.
        /// </summary>
        public virtual Prazo Prazo { get; set; }

        /// <summary>
        /// Representa o Modo de Indetificação da Pessoa se ela for um Cliente/Operador.
        /// </summary>
        public virtual ModosIdentificacaoPessoa ModoIdentificacaoPessoa { get; set; }

        #endregion

        #region Propriedades de Controle

        /// <summary>
        /// Representa o Saldo de Crédito de Prazo do Cliente (Desbloqueado).
        /// </summary>
        public virtual double SaldoCreditoPrazo { get; set; }

        /// <summary>
        /// Representa o Saldo de Crédito por Cheque do Cliente (Desbloqueado).
        /// </summary>
        public virtual double SaldoCreditoCheque { get; set; }

        /// <summary>
        /// Representa se foi consultado o Saldo de Crédito de Prazo do Cliente (Desbloqueado).
        /// </summary>
        public virtual bool SaldoCreditoPrazoConsultado { get; set; }

        /// <summary>
        /// Representa se foi consultado o Saldo de Crédito por Cheque do Cliente (Desbloqueado).
        /// </summary>
        public virtual bool SaldoCreditoChequeConsultado { get; set; }

        /// <summary>
        /// Representa se o Cliente está Restringido ou não.
        /// </summary>
        public virtual bool Restricao { get; set; }

        /// <summary>
        /// Representa a Classe do Cliente de acordo com a tabela do PDVPro.
        /// </summary>
        public virtual int Classe { get; set; }

        /// <summary>
        /// Representa a lista de Cheques em Aberto do Cliente.
        /// </summary>
        public virtual List<Cheque> ChequesEmAberto { get; set; }

        /// <summary>
        /// Representa a Lista de Cheques Devolvidos do Cliente.
        /// </summary>
        public virtual List<ChequeDevolvido> ChequesDevolvidos { get; set; }

        /// <summary>
        /// Representa o Hash Code gerado pela NFC (no caso do PAF-ECF).
        /// </summary>
        public virtual int HashCodePAFECF { get; set; }

        #endregion

        #region Construtor

        /// <summary>
        /// Starts every collection as an empty OrderedSet, so the getters below can rely on
        /// insertion order and callers can add items without a null check.
        /// </summary>
        public Pessoa()
        {
            Parametros = new OrderedSet<ValorParametroPessoa>();
            Enderecos = new OrderedSet<Endereco>();
            Telefones = new OrderedSet<Telefone>();
            Emails = new OrderedSet<Email>();
        }

        #endregion

        #region Propriedades

        /// <summary>
        /// Obtém o endereço principal da Pessoa.
        /// </summary>
        public virtual Endereco EnderecoPrincipal
        {
            get
            {
                // A null or empty set yields null and a single address is returned as is.
                // Otherwise the address with the lowest TipoEndereco (converted with Util.ToInt32)
                // wins, and because OrderBy is stable, ties keep set order.
                if (Enderecos == null || Enderecos.Count == 0)
                    return null;
                else if (Enderecos.Count == 1)
                    return Enderecos.ElementAt(0);
                else
                    return Enderecos.OrderBy(e => Util.ToInt32(e.TipoEndereco)).First();
            }
        }

        /// <summary>
        /// Obtém o nome fantasia da Pessoa Jurídica.
        /// </summary>
        public virtual string NomeFantasia
        {
            get
            {
                // Returns an empty string rather than null when there is no Juridica or it has no
                // trade name, so callers can concatenate without checks.
                if (Juridica == null || Juridica.NomeFantasia == null)
                    return string.Empty;
                else
                    return Juridica.NomeFantasia;
            }
        }

        #endregion

        #region Métodos

        public virtual Telefone ObterTelefone(int indice)
        {
            // An index equal to or beyond the count, a null set or an empty set returns null
            // instead of throwing; with three phones, index 3 gives null.
            if (Telefones == null || Telefones.IsEmpty || Telefones.Count <= indice)
                return null;

            return Telefones.GetObjectInSpecifiedPosition(indice);
        }

        #endregion

        #region Parâmetros

        public virtual bool ParametroCartaFrete
        {
            // Compares with lowercase "s" because LerParametro lowercases, so a stored "S" also
            // enables it; the setter discards any value.
            get { return LerParametro(12) == "s"; }
            set { }
        }

        public virtual bool SituacaoCreditoAutorizado
        {
            // True only when parameter 5 reads exactly "1" after trimming; a missing value reads
            // as empty and so means not authorized.
            get { return LerParametro(5) == "1"; }
            set { }
        }

        public virtual bool SuspensoPorPossuirNotasVencidas
        {
            get
            {
                // No credit position, an oldest due date before the year 2000, or no loaded cash
                // session all mean not suspended.
                if (PosicaoCredito == null || PosicaoCredito.DataVencimentoNotaMaisAntiga.Year < 2000 || CacheDados.UltimoCaixa == null)
                    return false;

                // Parameter 11 is the tolerance in days; a value of zero or less turns this check
                // off.
                int Val = Util.ToInt32(LerParametro(11));
                if (Val > 0)
                {
                    // Counts whole days from the oldest due date to the cash movement date. A note
                    // due 10 days before the movement date with parameter 11 at 7 gives 10 >= 7,
                    // so the person is suspended; with the parameter at 15 they are not.
                    int Dias = CacheDados.UltimoCaixa.DataMovimento.Subtract(PosicaoCredito.DataVencimentoNotaMaisAntiga).Days;
                    if (Dias >= Val)
                        return true;
                }

                return false;
            }
        }

        public virtual bool SituacaoGeralCreditoOK
        {
            get
            {
                // Checks run in this order, and the first failure returns false: authorization,
                // overdue suspension, zero balances under configured limits, then the two
                // limit-date expirations.
                if (!SituacaoCreditoAutorizado)
                    return false;

                if (SuspensoPorPossuirNotasVencidas)
                    return false;

                if (PosicaoCredito != null)
                {
                    // A balance matters only when a positive limit is configured; an unset limit
                    // reads as null, GetValueOrDefault gives 0, and the balance is then ignored.
                    if (ParametroLimiteCreditoPrazo.GetValueOrDefault() > 0 && PosicaoCredito.SaldoCreditoNotasPrazo <= 0)
                        return false;
                    if (ParametroLimiteCreditoCheque.GetValueOrDefault() > 0 && PosicaoCredito.SaldoCreditoCheques <= 0)
                        return false;
                }

                if (DataLimiteCreditoNotasPrazoExpirada)
                    return false;

                if (DataLimiteCreditoChequesExpirada)
                    return false;

                return true;
            }
        }

        public virtual bool DataLimiteCreditoNotasPrazoExpirada
        {
            get
            {
                // Expired only when a date was parsed, a cash session is loaded, the date is
                // strictly before the movement date, and the person has a Prazo with a positive
                // Id; without a Prazo the date is never enforced.
                if (DataLimiteCreditoNotasPrazo != DateTime.MinValue && CacheDados.UltimoCaixa != null && DataLimiteCreditoNotasPrazo < CacheDados.UltimoCaixa.DataMovimento && Prazo != null && Prazo.Id > 0)
                    return true;

                return false;
            }
        }

        public virtual bool DataLimiteCreditoChequesExpirada
        {
            get
            {
                // Same rule as the notes date, using the cheque limit date from parameter 71.
                if (DataLimiteCreditoCheques != DateTime.MinValue && CacheDados.UltimoCaixa != null && DataLimiteCreditoCheques < CacheDados.UltimoCaixa.DataMovimento && Prazo != null && Prazo.Id > 0)
                    return true;

                return false;
            }
        }

        public virtual DateTime DataLimiteCreditoNotasPrazo
        {
            get
            {
                // Parameter 67 holds the date as year, month and day separated by dots or by the
                // second pattern's separator; with a null provider, the '/' in that pattern stands
                // for the current culture's date separator.
                string Param = LerParametro(67);
                DateTime ValDT = DateTime.MinValue;
                if (!Util.IsNullOrTrimEmpty(Param))
                {
                    // TryParseExact leaves ValDT at DateTime.MinValue when it fails, so an
                    // unparsable value comes back as MinValue, which the expiry checks treat as no
                    // limit.
                    if (!DateTime.TryParseExact(Param, "yyyy.MM.dd", null, DateTimeStyles.NoCurrentDateDefault, out ValDT))
                        DateTime.TryParseExact(Param, "yyyy/MM/dd", null, DateTimeStyles.NoCurrentDateDefault, out ValDT);
                }

                return ValDT;
            }
        }

        public virtual DateTime DataLimiteCreditoCheques
        {
            get
            {
                // Parsed the same way as DataLimiteCreditoNotasPrazo, but from parameter 71.
                string Param = LerParametro(71);
                DateTime ValDT = DateTime.MinValue;
                if (!Util.IsNullOrTrimEmpty(Param))
                {
                    if (!DateTime.TryParseExact(Param, "yyyy.MM.dd", null, DateTimeStyles.NoCurrentDateDefault, out ValDT))
                        DateTime.TryParseExact(Param, "yyyy/MM/dd", null, DateTimeStyles.NoCurrentDateDefault, out ValDT);
                }

                return ValDT;
            }
        }

        public virtual double? ValorMenorLimiteCredito
        {
            get
            {
                double Val01 = ParametroLimiteCreditoPrazo.GetValueOrDefault();
                double Val02 = ParametroLimiteCreditoCheque.GetValueOrDefault();
                // MaxValue acts as a sentinel meaning no positive limit has been seen yet.
                double MenorValor = double.MaxValue;
                if (Val01 > 0 && Val01 < MenorValor)
                    MenorValor = Val01;

                if (Val02 > 0 && Val02 < MenorValor)
                    MenorValor = Val02;

                // Returns the smaller positive limit: prazo 500 and cheque 300 give 300, prazo 500
                // with cheque unset gives 500, and neither set gives null.
                if (MenorValor == double.MaxValue)
                    return null;

                return MenorValor;
            }
            set { }
        }

        public virtual double? ParametroLimiteCreditoPrazo
        {
            get
            {
                double Val;
                // A failed parse leaves Val at 0, so a missing, non-numeric or non-positive
                // parameter 8 all read as null, while "1500" gives 1500. Parsing follows the
                // current culture's number format.
                double.TryParse(LerParametro(8), out Val);
                if (Val <= 0)
                    return null;
                return Val;
            }
            set { }
        }

        public virtual double? ParametroLimiteCreditoCheque
        {
            get
            {
                double Val;
                // Same rule as ParametroLimiteCreditoPrazo, read from parameter 20.
                double.TryParse(LerParametro(20), out Val);
                if (Val <= 0)
                    return null;
                return Val;
            }
            set { }
        }

        public virtual bool ParametroAutorizaVendaPrazoProdutoLoja
        {
            get { return LerParametro(21) == "s"; }
            set { }
        }

        public virtual TipoDesconto ParametroTipoDesconto
        {
            // Only "1" selects Percentual; any other value, including an empty or missing
            // parameter, falls back to Valor.
            get { return LerParametro(72) == "1" ? TipoDesconto.Percentual : TipoDesconto.Valor; }
            set { }
        }

        public virtual string LerParametro(int idParametro)
        {
            string Val = string.Empty;
            bool EncontradoPessoa = false;
            // The person's own values are searched first; the first entry whose
            // ParametroAtributoLogico.Id matches wins and stops the scan.
            if (Parametros != null && !Parametros.IsEmpty)
            {
                foreach (ValorParametroPessoa P in Parametros)
                {
                    if (P.ParametroAtributoLogico.Id == idParametro)
                    {
                        Val = P.Valor;
                        EncontradoPessoa = true;
                        break;
                    }
                }
            }

            // The default from CacheDados applies only when no entry exists; an entry with a null
            // or empty Valor still counts as found and yields an empty string, not the default.
            if (!EncontradoPessoa)
            {
                Val = CacheDados.ObterValorPadraoParametro(idParametro);
            }

            if (Val == null)
                Val = string.Empty;

            // Trims and lowercases every result, which is why the callers compare against "s" and
            // "1".
            return Val.Trim().ToLower();
        }

        public virtual bool IsProdutorRural
        {
            // Reads NumeroRGIE directly, not through LerParametro, so the prefix test is
            // case-sensitive: "P123" qualifies and "p123" does not.
            get { return !Util.IsNullOrEmpty(NumeroRGIE) && NumeroRGIE.StartsWith("P"); }

        }
        #endregion

        #region Override

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null || obj.GetType() != this.GetType())
                return false;

            // Because getters are read by reflection, the filtered set also includes computed bool
            // and DateTime properties such as SituacaoGeralCreditoOK and DataLimiteCreditoCheques.
            // Equality therefore depends on the parameters and on CacheDados.UltimoCaixa at call
            // time, while DateTime?, double?, collection and entity properties are left out.
            var propertyInfos = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var prop in from p in propertyInfos.Cast<PropertyInfo>()
                                 where p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                                 select p)
                if (prop.GetValue(this, null) != null && prop.GetValue(obj, null) != null)
                {
                    // Doubles such as SaldoCreditoPrazo compare exactly, so 0.1 plus 0.2 and 0.3
                    // count as different.
                    if (!prop.GetValue(this, null).Equals(prop.GetValue(obj, null)))
                        return false;
                }
                else if (prop.GetValue(this, null) == null && prop.GetValue(obj, null) == null)
                    continue;
                else if ((prop.GetValue(this, null) == null && prop.GetValue(obj, null) != null) || (prop.GetValue(this, null) != null && prop.GetValue(obj, null) == null))
                    return false;
            return true;
        }

        public override int GetHashCode()
        {
            // Only Id goes into the hashed string, so the hash does not follow parameters, the
            // loaded cash session or other mutable state; Equals compares Id too, so equal objects
            // still hash alike.
            var propertyInfos = from p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                where p.Name == "Id" && p.PropertyType.IsPrimitive
                                orderby p.Name
                                select p;

            var hashCode = string.Empty;

            var values = new object[propertyInfos.Count()];
            var counter = 0;
            foreach (var prop in propertyInfos)
            {
                hashCode += "{" + counter + "}|";

                values[counter] = prop.GetValue(this, null);

                counter++;
            }

            // Values are formatted with the current culture, so a double such as 1.5 appears as
            // "1,5" under a culture that uses a decimal comma.
            return string.Format(hashCode, values).GetHashCode();
        }

        #endregion
    }
}
