using System;
using System.Linq;
using Iesi.Collections.Generic;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;
using System.Security.Cryptography;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// 
    /// 
    /// Representa uma pessoa cliente ou fornecedor.
    /// 
    /// 
    /// </summary>
    public class Pessoa
    {
        /// <summary>
        /// Customer or supplier record. Equality uses only the simple-typed property values,
        /// including computed ones, not the references or collections; hashing uses Id.
        /// </summary>
        public virtual int Id { get; set; }
        public virtual int Codigo { get; set; }
        public virtual string Nome { get; set; }
        public virtual string TipoPessoa { get; set; }
        public virtual string NumeroCPFCNPJ { get; set; }
        public virtual string NumeroRGIE { get; set; }
        public virtual bool ContribuinteICMS { get; set; }
        public virtual bool Ativo { get; set; }
        public virtual string Observacao { get; set; }
        public virtual string MensagemOperador { get; set; }

        public virtual DateTime? DataIncluido { get; set; }
        public virtual DateTime? DataAlterado { get; set; }

        public virtual GrupoPreco GrupoPreco { get; set; }

        public virtual PessoaFisica Fisica { get; set; }

        public virtual PessoaJuridica Juridica { get; set; }

        public virtual PosicaoCredito PosicaoCredito { get; set; }

        public virtual Iesi.Collections.Generic.ISet<ValorParametroPessoa> Parametros { get; set; }

        public virtual Iesi.Collections.Generic.ISet<Endereco> Enderecos { get; set; }

        public virtual Iesi.Collections.Generic.ISet<Telefone> Telefones { get; set; }

        public virtual Iesi.Collections.Generic.ISet<Email> Emails { get; set; }

        public virtual Prazo Prazo { get; set; }

        public virtual ModosIdentificacaoPessoa ModoIdentificacaoPessoa { get; set; }

        public virtual Double SaldoCreditoPrazo { get; set; }

        public virtual Double SaldoCreditoCheque { get; set; }

        public virtual Boolean SaldoCreditoPrazoConsultado { get; set; }

        public virtual Boolean SaldoCreditoChequeConsultado { get; set; }

        public virtual Boolean Restricao { get; set; }

        public virtual Int32 Classe { get; set; }

        public virtual List<Cheque> ChequesEmAberto { get; set; }

        public virtual List<ChequeDevolvido> ChequesDevolvidos { get; set; }

        public virtual int HashCodePAFECF { get; set; }
        /// <summary>
        /// Obtem o endereco principal
        /// </summary>
        public virtual Endereco EnderecoPrincipal { get
            { 
                if (Enderecos == null || Enderecos.Count == 0)
                {
                    return null;
                }
                else if (Enderecos.Count == 1)
                {
                    return Enderecos.ElementAt(0);
                }
                else
                {
                    // With several addresses, the one whose TipoEndereco converts to the lowest
                    // integer wins. Types 2 and 1 return the type-1 address. OrderBy is stable, so
                    // ties keep set order.
                    return Enderecos.OrderBy(e => Util.ToInt32(e.TipoEndereco)).First();
                }
            } 
        }

        public virtual string NomeFantasia { get
            {
                if (Juridica == null || Juridica.NomeFantasia == null)
                {
                    return string.Empty;
                }

                return Juridica.NomeFantasia;
            } 
        }

        /// <summary>
        /// Obtem o telefone de acordo com o indice
        /// </summary>
        /// <param name="indice">Índice</param>
        /// <returns>Caso a lista seja nulo ou vazio ou o indice seja igual ou superior ao tamanho da coleção, retorna nulo. Caso contrario, retorna o Telefone.</returns>
        public virtual Telefone ObterTelefone(int indice)
        {
            if (Telefones == null || Telefones.IsEmpty)
            {
                return null;
            }

            if (Telefones.Count <= indice )
            {
                return null;
            }

            return Telefones.GetObjectInSpecifiedPosition<Telefone>(indice);
        }

        /// <summary>
        /// Consulta o parametro 12
        /// </summary>
        public virtual Boolean ParametroCartaFrete { get { return LerParametro(12) == "s"; } set { } }

        /// <summary>
        /// Consulta o parametro 5
        /// </summary>
        public virtual Boolean SituacaoCreditoAutorizado { get { return LerParametro(5) == "1"; } set { } }

        /// <summary>
        /// Consulta o parametro 11
        /// </summary>
        public virtual Boolean SuspensoPorPossuirNotasVencidas
        {
            get
            {
                // A due date before year 2000 counts as no overdue note, which covers
                // DateTime.MinValue. The check also needs a last cash register to supply the
                // movement date.
                if (!(PosicaoCredito == null) && PosicaoCredito.DataVencimentoNotaMaisAntiga.Year >= 2000 && CacheDados.UltimoCaixa != null)
                {
                    Int32 tolerancia = Util.ToInt32(LerParametro(11));
                    // Tolerance 0 or an unparsable value turns the suspension off. With tolerance
                    // 10, movement on day 20 and oldest note due on day 10, the gap is 10 days, so
                    // the customer is suspended.
                    if (tolerancia > 0 && (CacheDados.UltimoCaixa.DataMovimento - PosicaoCredito.DataVencimentoNotaMaisAntiga).Days >= tolerancia)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Recupera a situacao da liberacao do cliente
        /// </summary>
        /// <returns>
        /// Verdadeiro: Cliente esta liberado no comercio
        /// </returns>
        public virtual Boolean SituacaoGeralCreditoOK
        {
            get
            {
                // The checks run in this order and the first failing one returns false:
                // authorization, overdue notes, balances, then limit dates.
                if (!SituacaoCreditoAutorizado)
                {
                    return false;
                }

                if (SuspensoPorPossuirNotasVencidas)
                {
                    return false;
                }

                if (PosicaoCredito != null)
                {
                    // A zero or negative balance blocks only when its limit parameter is positive.
                    // When PosicaoCredito is null, both balance checks are skipped.
                    if (ParametroLimiteCreditoPrazo.GetValueOrDefault(0) > 0 && PosicaoCredito.SaldoCreditoNotasPrazo <= 0)
                    {
                        return false;
                    }

                    if (ParametroLimiteCreditoCheque.GetValueOrDefault(0) > 0 && PosicaoCredito.SaldoCreditoCheques <= 0)
                    {
                        return false;
                    }
                }

                //Verifica as datas limite de credito
                if (DataLimiteCreditoNotasPrazoExpirada)
                {
                    return false;
                }

                if (DataLimiteCreditoChequesExpirada)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Data de vencimento credito de nota, verifica se a DataLimiteCreditoNotasPrazo > DateTime.MinValue, 
        /// CacheDados.UltimoCaixa != null, DataLimiteCreditoNotasPrazo < CacheDados.UltimoCaixa.DataMovimento e 
        /// ( Prazo != null e Prazo.Id > 0 )
        /// </summary>
        public virtual Boolean DataLimiteCreditoNotasPrazoExpirada
        {
            get
            {
                // MinValue means parameter 67 is missing or unparsable. Expiry also needs a Prazo
                // with a positive Id.
                if (DataLimiteCreditoNotasPrazo != DateTime.MinValue && CacheDados.UltimoCaixa != null && DataLimiteCreditoNotasPrazo < CacheDados.UltimoCaixa.DataMovimento)
                {
                    if (Prazo != null)
                    {
                        if (Prazo.Id > 0)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Data de vencimento credito de cheque, verifica se a DataLimiteCreditoCheques > DateTime.MinValue, CacheDados.UltimoCaixa != null,
        /// DataLimiteCreditoCheques < CacheDados.UltimoCaixa.DataMovimento e ( Prazo != null e Prazo.Id > 0 )
        /// </summary>
        public virtual Boolean DataLimiteCreditoChequesExpirada
        {
            get
            {
                // Same rule as the notes limit, reading parameter 71.
                if (DataLimiteCreditoCheques != DateTime.MinValue && CacheDados.UltimoCaixa != null && DataLimiteCreditoCheques < CacheDados.UltimoCaixa.DataMovimento)
                {
                    if (Prazo != null)
                    {
                        if (Prazo.Id > 0)
                        {
                            return true;
                        }
                    }

                }

                return false;
            }
        }

        /// <summary>
        /// Data de vencimento credito de nota
        /// </summary>
        public virtual DateTime DataLimiteCreditoNotasPrazo
        {
            get
            {
                DateTime dtReturn = DateTime.MinValue;

                //Parametro 67
                string stp = LerParametro(67);
                if (!String.IsNullOrEmpty(stp))
                {
                    // The empty branches exist only to try the second format. Dot or slash
                    // separators with a four-digit year are accepted, and a failed parse leaves
                    // MinValue in the out value.
                    if (DateTime.TryParseExact(stp, "yyyy.MM.dd", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dtReturn))
                    {

                    }
                    else if (DateTime.TryParseExact(stp, "yyyy/MM/dd", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dtReturn))
                    {

                    }
                }

                return dtReturn;
            }
        }

        /// <summary>
        /// Data de vencimento credito de cheque
        /// </summary>
        public virtual DateTime DataLimiteCreditoCheques
        {
            get
            {
                DateTime dtReturn = DateTime.MinValue;

                //Parametro 71
                string stp = LerParametro(71);
                if (!String.IsNullOrEmpty(stp))
                {
                    // Same two formats as the notes limit date. When both fail the result is
                    // DateTime.MinValue.
                    if (DateTime.TryParseExact(stp, "yyyy.MM.dd", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dtReturn))
                    {
                    }
                    else if (DateTime.TryParseExact(stp, "yyyy/MM/dd", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dtReturn))
                    {
                    }
                }
                return dtReturn;
            }
        }


        /// <summary>
        /// Consulta os parametros 8 e 20
        /// </summary>
        /// <remarks>Retorna o valor minimo do parametro Limite de Credito Prazo ou Limite de Credito Cheque</remarks>
        public virtual Nullable<Double> ValorMenorLimiteCredito
        {
            get
            {
                // Missing limits come back as 0 and are skipped by the positive checks.
                Double valorPrazo = ParametroLimiteCreditoPrazo.GetValueOrDefault();
                Double valorCheque = ParametroLimiteCreditoCheque.GetValueOrDefault();

                Double valorRet = Double.MaxValue;

                // Verifica o menor de cada parametro
                if (valorPrazo > 0 && valorPrazo < valorRet)
                {
                    valorRet = valorPrazo;
                }

                if (valorCheque > 0 && valorCheque < valorRet)
                {
                    valorRet = valorCheque;
                }

                // Null when neither limit is positive. Prazo 500 and cheque 300 give 300, and
                // prazo 500 with no cheque limit gives 500.
                if (valorRet == Double.MaxValue)
                {
                    return default(Nullable<Double>);
                }

                return valorRet;
            }
            // The setter discards the value; the property is always computed from parameters.
            set { }
        }


        /// <summary>
        /// Parametro de credito prazo/ nota a prazo
        /// </summary>
        public virtual Nullable<Double> ParametroLimiteCreditoPrazo { get { Double.TryParse(LerParametro(8), out double dvalor); return (dvalor > 0 ? dvalor : default(Nullable<Double>)); } set { } }

        /// <summary>
        /// Parametro de credito cheque
        /// </summary>
        public virtual Nullable<Double> ParametroLimiteCreditoCheque { get { Double.TryParse(LerParametro(20), out double dvalor); return (dvalor > 0 ? dvalor : default(Nullable<Double>)); } set { } }

        /// <summary>
        /// Ler o parametro da pessoa caso nao tenha retorna o padrao 
        /// </summary>
        /// <param name="idParametro">Codigo do parametro</param>
        /// <returns>Retorna o valor do parametro</returns>
        public virtual String LerParametro(Int32 idParametro)
        {
            // The person's own entry wins even when its value is empty. The cached default is used
            // only when no entry matches the id.
            String strValor = String.Empty;
            Boolean obtidoPessoa = false;

            if (Parametros != null && !Parametros.IsEmpty)
            {
                //percorrer a lista de parametros da pessoa
                foreach (ValorParametroPessoa parametro in Parametros)
                {
                    // Matching uses the Id of ParametroAtributoLogico, and the first match stops
                    // the loop.
                    if (parametro.ParametroAtributoLogico.Id == idParametro)
                    {
                        //ok ja tem valor inicializado, preenche
                        strValor = parametro.Valor;
                        obtidoPessoa = true;
                        break;
                    }
                }
            }

            if (!obtidoPessoa)
            {
                //carrega valores padroes
                strValor = CacheDados.ObterValorPadraoParametro(idParametro);
            }

            // A null default becomes empty so the Trim below cannot fail.
            if (strValor == null)
            {
                strValor = String.Empty;
            }

            // Trimmed lower case, so callers compare against "s" or "1" regardless of stored case
            // or spaces.
            return strValor.Trim().ToLower();
        }

        /// <summary>
        /// Parametro identico a PFV
        /// </summary>
        public virtual Boolean IsProdutorRural { get { return !Util.IsNullOrEmpty(NumeroRGIE) && NumeroRGIE.StartsWith("P"); } }

        /// <summary>
        /// Inicializa uma nova instancia de pessoas
        /// </summary>
        public Pessoa()
        {
            // The sets start non-null and keep insertion order, which indexed lookups in
            // ObterTelefone and ElementAt rely on.
            Parametros = new Iesi.Collections.Generic.OrderedSet<ValorParametroPessoa>();
            Enderecos = new Iesi.Collections.Generic.OrderedSet<Endereco>();
            Telefones = new Iesi.Collections.Generic.OrderedSet<Telefone>();
            Emails = new Iesi.Collections.Generic.OrderedSet<Email>();
        }

        /// <summary>
        /// Método sobreescrito na entity para verificar se uma instância Pessoa é igual à outra, para isso, a verificação é feita em
        /// todos os campos que representam uma coluna da tabela PESSOA(no banco de dados), e quando encontrado uma instância nula, ou
        /// quando é encontrado um campo diferente nas duas instâncias, retorna false, caso contrário retorna true.
        /// </summary>
        /// <param name="obj">Instância a ser comparada com essa.</param>
        /// <returns>true:as instâncias Pessoa são iguais; false: as instâncias Pessoa são diferentes</returns>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

            // An object of any other runtime type, including a subclass, is never equal.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            // Only primitive, string, DateTime and TimeSpan properties take part. Nullable,
            // decimal, array and reference properties such as DataIncluido, Prazo or Enderecos are
            // ignored. Computed getters like SituacaoGeralCreditoOK are read too, so parameters
            // and cache affect the result.
            var propriedades = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
                    .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var propriedade in propriedades)
            {
                var valorPropriedade1 = propriedade.GetValue(this, null);
                var valorPropriedade2 = propriedade.GetValue(obj, null);

                // Both null counts as equal and moves on to the next property.
                if (valorPropriedade1 != null && valorPropriedade2 != null)
                {
                    if (valorPropriedade1.Equals(valorPropriedade2))
                    {
                        continue;
                    }

                    return false;
                }
                else if (valorPropriedade1 == null && valorPropriedade2 != null || valorPropriedade1 != null && valorPropriedade2 == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Método sobreescrito na entity para obter um código hash, baseado em uma string formatada com cada valor dentro
        /// das propriedades que representam as colunas da tabela PESSOA(no banco).
        /// </summary>
        /// <returns>Código hash da string concatenada</returns>
        public override int GetHashCode()
        {
            // Only Id, which Equals also compares, so the hash does not follow parameters, the
            // loaded cash session or other mutable state.
            var propriedades = this.GetType().GetProperties()
                .Cast<System.Reflection.PropertyInfo>()
                    .Where(p => p.Name == "Id" && p.PropertyType.IsPrimitive)
                    .OrderBy(p => p.Name);

            string strFormato = string.Empty;
            object[] valores = new object[propriedades.Count()];
            int i = 0;
            foreach (var propriedade in propriedades)
            {
                // Three properties build "{0}|{1}|{2}|". A null value formats as empty text.
                strFormato += "{" + i + "}" + "|";
                valores[i] = propriedade.GetValue(this, null);
                i++;
            }

            return string.Format(strFormato, valores).GetHashCode();
        }
    }
}
