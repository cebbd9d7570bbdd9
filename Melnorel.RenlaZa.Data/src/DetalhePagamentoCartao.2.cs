/*
 * Holds the card-payment detail of a Pagamento and fills it from a terminal transaction, copying
 * authorisation code, NSUs, instalments, withdrawal, discount and a manager id. The five-argument
 * constructor reads the first non-null of a CliSiTef, dialled TEF or Seicon transaction, and a
 * separate constructor reads a DTEF transaction. Every constructor first runs the parameterless
 * one, which stamps the current time. Equals and GetHashCode use reflection and look only at
 * properties typed primitive, string, DateTime or TimeSpan, so enum, object and navigation
 * properties take no part.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class DetalhePagamentoCartao
    {
        //Para TEFDiscado
        public virtual TransacaoTEFDiscado TransacaoTEFDiscado { get; set; }

        public virtual PreVendaTEF PreVendaTEF { get; set; }

        #region MFETEF-DTEF

        public virtual string TextoComprovanteTEF { get; set; }

        #endregion

        /// <summary>
        /// Stays 0 unless a constructor finds a manager: the CliSiTef, Seicon and DTEF branches
        /// read it from CacheDados only when the cached manager is non-null with Id above 0, while
        /// the dialled branch copies Gerenciador.CodigoInterno with no such check.
        /// </summary>
        public virtual int GerenciadorId { get; set; }

        public virtual int Id { get; set; }

        public virtual DateTime DataHoraTransacao { get; set; }

        public virtual Pagamento Pagamento { get; set; }
        public virtual int BinCartao { get; set; }

        public virtual string CodigoAutorizacao { get; set; }

        public virtual Cartao Cartao { get; set; }

        public virtual string NSUSistemaTEF { get; set; }

        public virtual string NSUHost { get; set; }

        public virtual TiposTEF TipoTEF { get; set; }

        /// <summary>
        /// Short mirror of TipoTEF. The setter casts any short to TiposTEF without checking that it
        /// is a defined member. Enum types are not primitive, so this property, not TipoTEF, is
        /// what Equals and GetHashCode compare.
        /// </summary>
        public virtual short TipoTEFNumerico
        {
            get { return (short)TipoTEF; }
            set { TipoTEF = (TiposTEF)value; }
        }

        public virtual short NumeroParcelas { get; set; }

        public virtual int CodigoRede { get; set; }

        public virtual int CodigoBandeira { get; set; }

        public virtual string NomeRede { get; set; }

        public virtual string NomeCartao { get; set; }

        public virtual TiposPagamentoTEF TipoPagamentoTEF { get; set; }

        /// <summary>
        /// Same short mirror as TipoTEFNumerico, here for TipoPagamentoTEF; the two mirrors below
        /// follow the same pattern.
        /// </summary>
        public virtual short TipoPagamentoTEFNumerico
        {
            get { return (short)TipoPagamentoTEF; }
            set { TipoPagamentoTEF = (TiposPagamentoTEF)value; }
        }

        public virtual CondicoesPagamentoTEF CondicaoPagamentoTEF { get; set; }

        public virtual short CondicaoPagamentoTEFNumerica
        {
            get { return (short)CondicaoPagamentoTEF; }
            set { CondicaoPagamentoTEF = (CondicoesPagamentoTEF)value; }
        }

        public virtual double ValorSaque { get; set; }

        public virtual bool TransacaoTEFDesfeita { get; set; }

        public virtual bool CartaoDefinitivoIdentificado { get; set; }

        public virtual double DescontoDadoAdministradoraCartao { get; set; }

        /// <summary>
        /// Holds the source transaction object itself, whichever constructor branch ran; being
        /// typed object, it is left out of Equals and GetHashCode.
        /// </summary>
        public virtual object DadosTransacaoTEF { get; set; }

        public virtual FuncoesEspecificasTEF FuncaoEspecificaTEF { get; set; }

        public virtual short FuncaoEspecificaTEFNumerica
        {
            get { return (short)FuncaoEspecificaTEF; }
            set { FuncaoEspecificaTEF = (FuncoesEspecificasTEF)value; }
        }

        public virtual string CNPJRedeAdquirente { get; set; }

        public virtual string DadosParaConfirmacao { get; set; }

        #region Inicio CNC MFE-DTEF
        public virtual MaquinaCartao MaquinaCartao { get; set; }
        public virtual string NomePortadorCartao { get; set; }
        public virtual string ValidadeCartao { get; set; } 
        public virtual string UltimosQuatroDigitosCartao { get; set; }
        public virtual string TipoBandeiraMFE { get; set; }
        public virtual string IDReferenciaClientMIDe { get; set; }
        public virtual string IDReferenciaClientMIDe2 { get; set; }
        public virtual string IDPagamentoSefazMFE { get; set; }
        public virtual string IDFilaSefazMFE { get; set; }
        public virtual string RespostaFiscalMFE { get; set; }
        public virtual short NumeroTerminal { get; set; }
        public virtual DateTime DataHoraProximaTentativaConciliacaoMFE { get; set; }
        #endregion

        /// <summary>
        /// Falls back to the literal "CARTÃO" when Cartao is null or its Id is 0 or less. As a
        /// string, this value takes part in Equals.
        /// </summary>
        public virtual string DescricaoCartao
        {
            get
            {
                if (Cartao != null && Cartao.Id > 0)
                    return Cartao.Descricao;
                else
                    return "CARTÃO";
            }
        }

        /// <summary>
        /// Returns 0 under the same condition as DescricaoCartao. As an int it is compared by
        /// Equals, so details linked to Cartao objects with different Ids compare unequal even
        /// though Cartao itself is not compared.
        /// </summary>
        public virtual int IdCartao
        {
            get
            {
                if (Cartao != null && Cartao.Id > 0)
                    return Cartao.Id;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Passes a null Seicon transaction, so only the CliSiTef and dialled branches can apply.
        /// </summary>
        public DetalhePagamentoCartao(TransacaoCliSiTef transacaoCliSiTef, Cartao cartao, TiposTEF tipoTEF, TransacaoTEFDiscado transacaoTEFDiscado) : this(transacaoCliSiTef,cartao, tipoTEF, transacaoTEFDiscado, null)
        {

        }

        /// <summary>
        /// Only one source is read, in the order CliSiTef, then dialled, then Seicon. If all three
        /// are null, the object keeps only the defaults of this(), and cartao and tipoTEF are not
        /// stored.
        /// </summary>
        public DetalhePagamentoCartao(TransacaoCliSiTef transacaoCliSiTef, Cartao cartao, TiposTEF tipoTEF, TransacaoTEFDiscado transacaoTEFDiscado, TransacaoSeicon transacaoSeicon) : this()
        {
            if(transacaoCliSiTef != null)
            {
                DadosTransacaoTEF = transacaoCliSiTef;
                BinCartao = transacaoCliSiTef.BinCartao;
                Cartao = cartao;
                CodigoAutorizacao = transacaoCliSiTef.CodigoAutorizacao;
                CodigoBandeira = transacaoCliSiTef.CodigoBandeira;
                CodigoRede = transacaoCliSiTef.CodigoRede;
                CondicaoPagamentoTEF = transacaoCliSiTef.CondicaoPagamentoTEF;
                NSUHost = transacaoCliSiTef.NSUHost;
                NSUSistemaTEF = transacaoCliSiTef.NSUSitef;
                TipoPagamentoTEF = transacaoCliSiTef.TipoPagamentoTEF;
                TipoTEF = tipoTEF;
                // Both names go through Util.SubstringEx with 20. NomeRede is filled from
                // CodigoEstabelecimento.
                NomeCartao = Util.SubstringEx(transacaoCliSiTef.NomeInstituicao, 20);
                NomeRede = Util.SubstringEx(transacaoCliSiTef.CodigoEstabelecimento, 20);
                DescontoDadoAdministradoraCartao = transacaoCliSiTef.ValorDesconto;
                if (transacaoCliSiTef.DataHora > DateTime.MinValue)
                    DataHoraTransacao = transacaoCliSiTef.DataHora;
                if (transacaoCliSiTef.NumeroParcelas > 0)
                    NumeroParcelas = (short)transacaoCliSiTef.NumeroParcelas;
                else
                    NumeroParcelas = 1;
                ValorSaque = transacaoCliSiTef.ValorSaque;

                if (CacheDados.GerenciadorTEFCliSiTef != null && CacheDados.GerenciadorTEFCliSiTef.Id > 0)
                {
                    GerenciadorId = CacheDados.GerenciadorTEFCliSiTef.Id;
                }
            }
            else
            {
                // The dialled branch also keeps the transaction in TransacaoTEFDiscado. It sets no
                // BinCartao, CodigoBandeira, CodigoRede or NSUSistemaTEF, and its NSUHost comes
                // from NSUTransacao.
                if (transacaoTEFDiscado != null)
                {
                    DadosTransacaoTEF = transacaoTEFDiscado;
                    TransacaoTEFDiscado = transacaoTEFDiscado;
                    Cartao = cartao;
                    CodigoAutorizacao = transacaoTEFDiscado.CodigoAutorizacao;
                    CondicaoPagamentoTEF = transacaoTEFDiscado.CondicaoPagamentoTEF;
                    NSUHost = transacaoTEFDiscado.NSUTransacao;
                    TipoPagamentoTEF = transacaoTEFDiscado.TipoPagamentoTEF;
                    TipoTEF = tipoTEF;
                    NomeCartao = transacaoTEFDiscado.NomeCartao;
                    NomeRede = transacaoTEFDiscado.NomeRede;
                    if (transacaoTEFDiscado.NumeroParcelas > 0)
                        NumeroParcelas = (short)transacaoTEFDiscado.NumeroParcelas;
                    else
                        NumeroParcelas = 1;
                    ValorSaque = transacaoTEFDiscado.ValorSaque;
                    DescontoDadoAdministradoraCartao = transacaoTEFDiscado.ValorDesconto;

                    if (transacaoTEFDiscado.Gerenciador != null)
                    {
                        GerenciadorId = transacaoTEFDiscado.Gerenciador.CodigoInterno;
                    }

                    // Adds the hour, minute and second of Hora to Data and drops the milliseconds
                    // of Hora; for example, Data at midnight and Hora 14:35:20.750 give 14:35:20
                    // on that day. Any time already in Data is added to, not replaced.
                    DataHoraTransacao = transacaoTEFDiscado.Data;
                    DataHoraTransacao = DataHoraTransacao.AddHours(transacaoTEFDiscado.Hora.Hour);
                    DataHoraTransacao = DataHoraTransacao.AddMinutes(transacaoTEFDiscado.Hora.Minute);
                    DataHoraTransacao = DataHoraTransacao.AddSeconds(transacaoTEFDiscado.Hora.Second);
                }
                else
                {
                    // The Seicon branch sets no BinCartao, NSUs, TipoPagamentoTEF, withdrawal or
                    // discount, and uses the fixed text "Seicon" for both names.
                    if(transacaoSeicon != null)
                    {
                        DadosTransacaoTEF = transacaoSeicon;
                        Cartao = cartao;
                        CodigoAutorizacao = transacaoSeicon.AutorizacaoOperacao;
                        TipoTEF = tipoTEF;
                        NomeCartao = "Seicon";
                        NomeRede = "Seicon";
                        // Zero or negative instalment counts become 1, as in the other branches.
                        NumeroParcelas = (short)Math.Max(transacaoSeicon.Parcelas, 1);
                        // Copied with no DateTime.MinValue check, unlike the CliSiTef and DTEF
                        // branches, which keep the time from this() when the source holds
                        // MinValue.
                        DataHoraTransacao = transacaoSeicon.DataHora;
                        // Exactly one instalment counts as a regular sale; any other count counts
                        // as instalments financed by the card administrator.
                        CondicaoPagamentoTEF = NumeroParcelas == 1 ? CondicoesPagamentoTEF.Comum : CondicoesPagamentoTEF.ParceladoAdministrador;
                        if (CacheDados.GerenciadorTEFSeicon != null && CacheDados.GerenciadorTEFSeicon.Id > 0)
                        {
                            GerenciadorId = CacheDados.GerenciadorTEFSeicon.Id;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With a null transacaoDTEF the object keeps only the defaults of this(), and cartao is
        /// not stored.
        /// </summary>
        public DetalhePagamentoCartao(TransacaoDTEF transacaoDTEF, Cartao cartao) : this()
        {
            if (transacaoDTEF != null)
            {
                DadosTransacaoTEF = transacaoDTEF;
                BinCartao = transacaoDTEF.BinCartao;
                Cartao = cartao;
                CodigoAutorizacao = transacaoDTEF.CodigoAutorizacao;
                CodigoBandeira = transacaoDTEF.CodigoBandeira;
                CodigoRede = transacaoDTEF.CodigoRede;
                CondicaoPagamentoTEF = transacaoDTEF.CondicaoPagamentoTEF;
                NSUHost = transacaoDTEF.NSUHost;
                NSUSistemaTEF = transacaoDTEF.NSU_DTEF;
                TipoPagamentoTEF = transacaoDTEF.TipoPagamentoTEF;
                // Always Dedicado, since this constructor takes no tipoTEF argument.
                TipoTEF = TiposTEF.Dedicado;
                NomeCartao = Util.SubstringEx(transacaoDTEF.NomeInstituicao, 20);
                NomeRede = Util.SubstringEx(transacaoDTEF.CodigoEstabelecimento, 20);
                DescontoDadoAdministradoraCartao = transacaoDTEF.ValorDesconto;
                // Beyond the CliSiTef-style fields, this branch fills FuncaoEspecificaTEF,
                // CNPJRedeAdquirente and the MFE card fields. ValidadeCartao and TipoBandeiraMFE
                // hold the ToString text of VencimentoCartao and CodigoBandeiraRede.
                FuncaoEspecificaTEF = transacaoDTEF.FuncaoTEFUsada;
                CNPJRedeAdquirente = transacaoDTEF.CNPJRedeAdquirente;
                ValidadeCartao = transacaoDTEF.VencimentoCartao.ToString();
                NomePortadorCartao = transacaoDTEF.NomePortadorCartao;
                UltimosQuatroDigitosCartao = transacaoDTEF.UltimosQuatroDigitosCartao;
                TipoBandeiraMFE = transacaoDTEF.CodigoBandeiraRede.ToString();

                if (transacaoDTEF.DataHora > DateTime.MinValue)
                    DataHoraTransacao = transacaoDTEF.DataHora;
                if (transacaoDTEF.NumeroParcelas > 0)
                    NumeroParcelas = (short)transacaoDTEF.NumeroParcelas;
                else
                    NumeroParcelas = 1;
                ValorSaque = transacaoDTEF.ValorSaque;

                if (CacheDados.GerenciadorTEF_DTEF != null && CacheDados.GerenciadorTEF_DTEF.Id > 0)
                {
                    GerenciadorId = CacheDados.GerenciadorTEF_DTEF.Id;
                }
            }
        }

        /// <summary>
        /// Run first by every other constructor, so DataHoraTransacao starts as the local current
        /// time. Two details built separately therefore usually differ in Equals unless a branch
        /// overwrites the time.
        /// </summary>
        public DetalhePagamentoCartao()
        {
            DataHoraTransacao = DateTime.Now;
        }

        /// <summary>
        /// Requires the exact same runtime type, then compares every public instance property of
        /// the chosen types, including DescricaoCartao and IdCartao. There is no Id check, so two
        /// details with Id 0 and identical fields compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p =>
                    p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach ( PropertyInfo property in properties )
            {
                var val1 = property.GetValue(this, null);
                var val2 = property.GetValue(obj, null);
                // A null on both sides counts as a match, a null on one side fails, and otherwise
                // Equals on the boxed values decides.
                if ( val1 != null && val2 != null )
                {
                    if ( !val1.Equals( val2 ) )
                        return false;
                }
                else if ( ( val1 == null && val2 != null ) || ( val1 != null && val2 == null ) )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Builds one "{n}|" slot per compared property, ordered by name so the text does not
        /// depend on reflection order. It then fills the slots through string.Format with the
        /// current culture and returns the hash of that text, so the value changes whenever any
        /// compared property changes.
        /// </summary>
        public override int GetHashCode()
        {
            var props = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p =>
                    p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var hash = string.Empty;
            var values = new object[props.Count()];
            var i = 0;
            foreach (var prop in props)
            {
                hash += "{" + i + "}|";
                values[i++] = prop.GetValue(this, null);
            }

            return string.Format(hash, values).GetHashCode();
        }

    }
}
