/*
 * Card payment record that turns the result of one card or QR transaction into flat values stored
 * with a payment. Each overloaded constructor takes one integration's transaction object and
 * copies its authorization code, NSUs, network and brand data, installments, withdrawal and
 * discount amounts. It also picks a manager id, in most cases from CacheDados. Every constructor
 * first runs the parameterless one, so DataHoraTransacao starts at DateTime.Now and is replaced
 * only when the source supplies a time. Enum properties have short twins holding the numeric form,
 * and equality and hash come from reflection over the simple-typed properties only.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// All members are virtual, as NHibernate requires for lazy-loading proxies of mapped classes.
    /// </summary>
    public class DetalhePagamentoCartao
    {
        #region propriedades mapeaveis

        public virtual int Id { get; set; }
        public virtual Pagamento Pagamento { get; set; }
        /// <summary>
        /// Filled by the CliSiTef, DTEF and Auttar constructors; it stays 0 for TEF discado, Seicon
        /// and QRBeltaro.
        /// </summary>
        public virtual int BinCartao { get; set; }
        public virtual string CodigoAutorizacao { get; set; }
        public virtual Cartao Cartao { get; set; }
        /// <summary>
        /// Filled from NSUSitef, NSU_DTEF, NSU_CTF or PaymentId depending on the source; it stays
        /// null for TEF discado and Seicon.
        /// </summary>
        public virtual string NSUSistemaTEF { get; set; }
        public virtual string NSUHost { get; set; }
        public virtual TiposTEF TipoTEF { get; set; }
        public virtual short NumeroParcelas { get; set; }
        public virtual int CodigoRede { get; set; }
        public virtual int CodigoBandeira { get; set; }
        public virtual string NomeRede { get; set; }
        public virtual string NomeCartao { get; set; }
        public virtual TiposPagamentoTEF TipoPagamentoTEF { get; set; }
        public virtual CondicoesPagamentoTEF CondicaoPagamentoTEF { get; set; }
        public virtual TransacaoTEFDiscado TransacaoTEFDiscado { get; set; }
        public virtual PreVendaTEF PreVendaTEF { get; set; }
        public virtual string TextoComprovanteTEF { get; set; }
        /// <summary>
        /// Stays 0 when no manager is found, either in CacheDados or on the TEF discado
        /// transaction.
        /// </summary>
        public virtual int GerenciadorId { get; set; }
        public virtual DateTime DataHoraTransacao { get; set; }
        public virtual string CodigoAdquirenteTransacao { get; set; }
        /// <summary>
        /// The getter casts the enum to short and the setter casts back without checking that the
        /// value is a defined member, so any short is accepted. Equals and GetHashCode see this
        /// twin rather than the enum, because enum types are not primitive.
        /// </summary>
        public virtual short TipoTEFNumerico { get { return (short)TipoTEF; } set { TipoTEF = (TiposTEF)value; } }
        /// <summary>
        /// Same short twin pattern for TipoPagamentoTEF and CondicaoPagamentoTEF; these twins are
        /// what the reflective equality compares.
        /// </summary>
        public virtual short TipoPagamentoTEFNumerico { get { return (short)TipoPagamentoTEF; } set { TipoPagamentoTEF = (TiposPagamentoTEF)value; } }
        public virtual short CondicaoPagamentoTEFNumerica { get { return (short)CondicaoPagamentoTEF; } set { CondicaoPagamentoTEF = (CondicoesPagamentoTEF)value; } }

        /// <summary>
        /// Copied by every constructor except the Seicon branch, where it stays 0.
        /// </summary>
        public virtual double ValorSaque { get; set; }
        public virtual bool TransacaoTEFDesfeita { get; set; }

        public virtual bool CartaoDefinitivoIdentificado { get; set; }
        /// <summary>
        /// Taken from the source's ValorDesconto; the Seicon branch leaves it at 0.
        /// </summary>
        public virtual double DescontoDadoAdministradoraCartao { get; set; }
        /// <summary>
        /// Campo apenas em memória usado para obter os dados da transação TEF para fazer o giro de pagamentos.
        /// </summary>
        public virtual object DadosTransacaoTEF { get; set; }

        /// <summary>
        /// Fução do DTEF utilizada que detalha a forma de pagamento
        /// </summary>
        public virtual FuncoesEspecificasTEF FuncaoEspecificaTEF { get; set; }
        /// <summary>
        /// Numeric twin of FuncaoEspecificaTEF, which only the DTEF, Auttar and QRBeltaro constructors
        /// set.
        /// </summary>
        public virtual short FuncaoEspecificaTEFNumerica { get { return (short)FuncaoEspecificaTEF; } set { FuncaoEspecificaTEF = (FuncoesEspecificasTEF)value; } }
        /// <summary>
        /// CNPJ da rede que efetuou a venda, quando venda por link adquirente
        /// </summary>
        public virtual string CNPJRedeAdquirente { get; set; }
        /// <summary>
        /// No constructor sets it, so a new record has it null.
        /// </summary>
        public virtual string DadosParaConfirmacao { get; set; }
        public virtual MaquinaCartao MaquinaCartao { get; set; }

        /// <summary>
        /// Nome que está escrito no cartão, utilizado pelo MFE NFCe.
        /// </summary>
        public virtual string NomePortadorCartao { get; set; }
        /// <summary>
        /// Validade do cartão no formato MMAA, utilizado pelo MFE NFCe.
        /// </summary>
        public virtual string ValidadeCartao { get; set; }
        /// <summary>
        /// 4 últimos dígitos do PAN do cartão, utilizado pelo MFE NFCe.
        /// </summary>
        public virtual string UltimosQuatroDigitosCartao { get; set; }
        /// <summary>
        /// Identificador da bandeira no padrão FISERV, usado pelo MFE NFCe.
        /// </summary>
        public virtual string TipoBandeiraMFE { get; set; }
        /// <summary>
        /// Identificador de referência do client MIDe, usado pelo MFE NFCe.
        /// </summary>
        public virtual string IDReferenciaClientMIDe { get; set; }
        /// <summary>
        /// Segundo identificador de referência do client MIDe, usado pelo MFE NFCe.
        /// </summary>
        public virtual string IDReferenciaClientMIDe2 { get; set; }

        public virtual string IDPagamentoSefazMFE { get; set; }

        public virtual string IDFilaSefazMFE { get; set; }
        /// <summary>
        /// Resposta do pagamento do MFE NFCe.
        /// </summary>
        public virtual string RespostaFiscalMFE { get; set; }
        /// <summary>
        /// Número do terminal da transação TEF.
        /// </summary>
        public virtual short NumeroTerminal { get; set; }
        /// <summary>
        /// Data e hora da próxima tentativa de conciliação feita no MFE após a conciliação automática financeira falhar
        /// </summary>
        public virtual DateTime DataHoraProximaTentativaConciliacaoMFE { get; set; }

        /// <summary>
        /// Only the DTEF and QRBeltaro constructors fill the two receipt copies.
        /// </summary>
        public virtual string Comprovante1Via { get; set; }
        public virtual string Comprovante2Via { get; set; }
        /// <summary>
        /// Set only from a DTEF transaction.
        /// </summary>
        public virtual string Placa { get; set; }
        /// <summary>
        /// No constructor sets TransactionId, AuthorizationCode or SituacaoPgtoQRBeltaro; they are
        /// separate from CodigoAutorizacao.
        /// </summary>
        public virtual string TransactionId { get; set; }
        public virtual string AuthorizationCode { get; set; }
        public virtual string SituacaoPgtoQRBeltaro { get; set; }
        /// <summary>
        /// Set only by the QRBeltaro constructor, which also prefers this value for CodigoAutorizacao.
        /// </summary>
        public virtual string IdEndToEnd { get; set; }

        #endregion

        #region properidades não mapeaveis

        /// <summary>
        /// Falls back to the fixed text "CARTÃO" when no card is linked or the linked card has Id 0
        /// or below. For example, an unsaved Cartao shows "CARTÃO" even if its own Descricao is
        /// filled.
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
        /// Returns 0 in the same cases as DescricaoCartao. Being an int, it is included in the
        /// reflective equality, so two records linked to different saved cards compare unequal even
        /// though Cartao itself is skipped.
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

        #endregion

        #region construtores

        /// <summary>
        /// Passes null for the Seicon transaction, so only the CliSiTef and TEF discado branches
        /// can apply.
        /// </summary>
        public DetalhePagamentoCartao(TransacaoCliSiTef transacaoCliSiTef, Cartao cartao, TiposTEF tipoTEF, TransacaoTEFDiscado transacaoTEFDiscado) : this(transacaoCliSiTef, cartao, tipoTEF, transacaoTEFDiscado, null)
        { }

        /// <summary>
        /// Exactly one source is used, in the order CliSiTef, then TEF discado, then Seicon; a
        /// later one is ignored when an earlier one is non-null. With all three null, only the
        /// defaults from this() remain, and cartao and tipoTEF are not applied.
        /// </summary>
        public DetalhePagamentoCartao(TransacaoCliSiTef transacaoCliSiTef, Cartao cartao, TiposTEF tipoTEF, TransacaoTEFDiscado transacaoTEFDiscado, TransacaoSeicon transacaoSeicon) : this()
        {
            if (transacaoCliSiTef != null)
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
                // The institution and establishment texts pass through Util.SubstringEx with a
                // length of 20 before being stored.
                NomeCartao = Util.SubstringEx(transacaoCliSiTef.NomeInstituicao, 20);
                NomeRede = Util.SubstringEx(transacaoCliSiTef.CodigoEstabelecimento, 20);
                DescontoDadoAdministradoraCartao = transacaoCliSiTef.ValorDesconto;
                // A source DataHora of MinValue leaves the DateTime.Now set by this() as the
                // transaction time.
                if (transacaoCliSiTef.DataHora > DateTime.MinValue)
                    DataHoraTransacao = transacaoCliSiTef.DataHora;
                // Zero or negative installment counts become 1; for example 0 gives 1 and 3 gives
                // 3.
                if (transacaoCliSiTef.NumeroParcelas > 0)
                    NumeroParcelas = (short)transacaoCliSiTef.NumeroParcelas;
                else
                    NumeroParcelas = 1;
                ValorSaque = transacaoCliSiTef.ValorSaque;
                // The manager id is taken only when the cached manager exists and has a positive
                // Id; otherwise GerenciadorId keeps its default 0.
                if (CacheDados.GerenciadorTEFCliSiTef != null && CacheDados.GerenciadorTEFCliSiTef.Id > 0)
                    GerenciadorId = CacheDados.GerenciadorTEFCliSiTef.Id;
            }
            else if (transacaoTEFDiscado != null)
            {
                DadosTransacaoTEF = transacaoTEFDiscado;
                // Only this branch keeps the TEF discado transaction as a mapped reference as well
                // as in DadosTransacaoTEF.
                TransacaoTEFDiscado = transacaoTEFDiscado;
                Cartao = cartao;
                CodigoAutorizacao = transacaoTEFDiscado.CodigoAutorizacao;
                CondicaoPagamentoTEF = transacaoTEFDiscado.CondicaoPagamentoTEF;
                // NSUHost comes from NSUTransacao. NSUSistemaTEF, BinCartao, CodigoRede and
                // CodigoBandeira are left unset in this branch.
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
                    GerenciadorId = transacaoTEFDiscado.Gerenciador.CodigoInterno;
                DataHoraTransacao = transacaoTEFDiscado.Data;
                // Data supplies the day and Hora's hour, minute and second are added to it. With
                // Data at midnight and Hora 14:05:30, the result is that day at 14:05:30. Any time
                // already in Data is added to rather than replaced, Hora's milliseconds are
                // dropped, and with no MinValue check the Now default is always overwritten.
                DataHoraTransacao = DataHoraTransacao.AddHours(transacaoTEFDiscado.Hora.Hour).AddMinutes(transacaoTEFDiscado.Hora.Minute).AddSeconds(transacaoTEFDiscado.Hora.Second);
            }
            else if (transacaoSeicon != null)
            {
                DadosTransacaoTEF = transacaoSeicon;
                Cartao = cartao;
                CodigoAutorizacao = transacaoSeicon.AutorizacaoOperacao;
                TipoTEF = tipoTEF;
                // Both names get the fixed text "Seicon" instead of values from the transaction.
                NomeCartao = "Seicon";
                NomeRede = "Seicon";
                // Zero or negative installment counts become 1, as in the other branches.
                if (transacaoSeicon.Parcelas > 0)
                    NumeroParcelas = (short)transacaoSeicon.Parcelas;
                else
                    NumeroParcelas = 1;
                DataHoraTransacao = transacaoSeicon.DataHora;
                // Exactly one installment means AVista; any other count means Parcelado. For
                // example, 3 installments give Parcelado.
                CondicaoPagamentoTEF = NumeroParcelas == 1 ? CondicoesPagamentoTEF.AVista : CondicoesPagamentoTEF.Parcelado;
                if (CacheDados.GerenciadorTEFSeicon != null && CacheDados.GerenciadorTEFSeicon.Id > 0)
                    GerenciadorId = CacheDados.GerenciadorTEFSeicon.Id;
            }
        }

        /// <summary>
        /// A null transacaoDTEF leaves only the defaults. When one is given, TipoTEF is always
        /// Dedicado, since this constructor takes no tipoTEF argument.
        /// </summary>
        public DetalhePagamentoCartao(TransacaoDTEF transacaoDTEF, Cartao cartao) : this()
        {
            if(transacaoDTEF != null)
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
                TipoTEF = TiposTEF.Dedicado;
                NomeCartao = Util.SubstringEx(transacaoDTEF.NomeInstituicao, 20);
                NomeRede = Util.SubstringEx(transacaoDTEF.CodigoEstabelecimento, 20);
                DescontoDadoAdministradoraCartao = transacaoDTEF.ValorDesconto;
                FuncaoEspecificaTEF = transacaoDTEF.FuncaoTEFUsada;
                CNPJRedeAdquirente = transacaoDTEF.CNPJRedeAdquirente;
                // The validity is copied only when Util.ToInt32 of VencimentoCartao gives a
                // positive number; otherwise ValidadeCartao stays null.
                if (Util.ToInt32(transacaoDTEF.VencimentoCartao) > 0)
                    ValidadeCartao = transacaoDTEF.VencimentoCartao;
                NomePortadorCartao = transacaoDTEF.NomePortadorCartao;
                UltimosQuatroDigitosCartao = transacaoDTEF.UltimosQuatroDigitosCartao;
                // Stores the text form of CodigoBandeiraRede, while CodigoBandeira keeps the
                // separate numeric code.
                TipoBandeiraMFE = transacaoDTEF.CodigoBandeiraRede.ToString();
                Placa = transacaoDTEF.Placa;
                if (transacaoDTEF.DataHora > DateTime.MinValue)
                    DataHoraTransacao = transacaoDTEF.DataHora;
                if (transacaoDTEF.NumeroParcelas > 0)
                    NumeroParcelas = (short)transacaoDTEF.NumeroParcelas;
                else
                    NumeroParcelas = 1;
                ValorSaque = transacaoDTEF.ValorSaque;
                Comprovante1Via = transacaoDTEF.ComprovanteVia1;
                Comprovante2Via = transacaoDTEF.ComprovanteVia2;

                // Rede code 198 selects the Veloe manager when it is cached with a positive Id. If
                // that manager is missing, or for any other rede, the DTEF manager is used under
                // the same check; with neither available, GerenciadorId stays 0.
                if (transacaoDTEF.CodigoRede == 198 && CacheDados.GerenciadorTEF_Veloe != null && CacheDados.GerenciadorTEF_Veloe.Id > 0)
                    GerenciadorId = CacheDados.GerenciadorTEF_Veloe.Id;
                else if (CacheDados.GerenciadorTEF_DTEF != null && CacheDados.GerenciadorTEF_DTEF.Id > 0)
                    GerenciadorId = CacheDados.GerenciadorTEF_DTEF.Id;

            }
        }

        /// <summary>
        /// Same shape as the DTEF constructor, but the card name comes from NomeAutorizadora and
        /// the network name from NomeAdquirente. CodigoRede, CodigoBandeira, the receipts and Placa
        /// are not filled.
        /// </summary>
        public DetalhePagamentoCartao(TransacaoAuttar transacaoAuttar, Cartao cartao) : this()
        {
            if (transacaoAuttar != null)
            {
                DadosTransacaoTEF = transacaoAuttar;
                BinCartao = transacaoAuttar.BinCartao;
                Cartao = cartao;
                CodigoAutorizacao = transacaoAuttar.CodigoAutorizacao;
                CondicaoPagamentoTEF = transacaoAuttar.CondicaoPagamentoTEF;
                NSUHost = transacaoAuttar.NSUHost;
                NSUSistemaTEF = transacaoAuttar.NSU_CTF;
                TipoPagamentoTEF = transacaoAuttar.TipoPagamentoTEF;
                TipoTEF = TiposTEF.Dedicado;
                NomeCartao = Util.SubstringEx(transacaoAuttar.NomeAutorizadora, 20);
                NomeRede = Util.SubstringEx(transacaoAuttar.NomeAdquirente, 20);
                DescontoDadoAdministradoraCartao = transacaoAuttar.ValorDesconto;
                FuncaoEspecificaTEF = transacaoAuttar.FuncaoTEFUsada;
                CNPJRedeAdquirente = transacaoAuttar.CNPJRedeAdquirente;
                if (Util.ToInt32(transacaoAuttar.VencimentoCartao) > 0)
                    ValidadeCartao = transacaoAuttar.VencimentoCartao;
                NomePortadorCartao = transacaoAuttar.NomePortadorCartao;
                UltimosQuatroDigitosCartao = transacaoAuttar.UltimosQuatroDigitosCartao;                
                if (transacaoAuttar.DataHora > DateTime.MinValue)
                    DataHoraTransacao = transacaoAuttar.DataHora;
                if (transacaoAuttar.NumeroParcelas > 0)
                    NumeroParcelas = (short)transacaoAuttar.NumeroParcelas;
                else
                    NumeroParcelas = 1;
                ValorSaque = transacaoAuttar.ValorSaque;

                if (CacheDados.GerenciadorTEF_Auttar != null && CacheDados.GerenciadorTEF_Auttar.Id > 0)
                    GerenciadorId = CacheDados.GerenciadorTEF_Auttar.Id;

            }
        }

        public DetalhePagamentoCartao(TransacaoQRBeltaro transacaoQRBeltaro, Cartao cartao) : this()
        {
            if (transacaoQRBeltaro != null)
            {
                DadosTransacaoTEF = transacaoQRBeltaro;
                Cartao = cartao;
                // PaymentId fills both NSU fields, so the host and system NSUs always match for
                // these payments.
                NSUHost = transacaoQRBeltaro.PaymentId;
                NSUSistemaTEF = transacaoQRBeltaro.PaymentId;
                // A non-empty end-to-end id takes the place of the authorization code; an empty
                // IdEndToEnd falls back to the transaction's CodigoAutorizacao. IdEndToEnd is
                // stored further down either way.
                if (!transacaoQRBeltaro.IdEndToEnd.IsNullOrEmpty())
                    CodigoAutorizacao = transacaoQRBeltaro.IdEndToEnd;
                else
                    CodigoAutorizacao = transacaoQRBeltaro.CodigoAutorizacao;                
                CondicaoPagamentoTEF = transacaoQRBeltaro.CondicaoPagamentoTEF;
                TipoPagamentoTEF = transacaoQRBeltaro.TipoPagamentoTEF;
                TipoTEF = TiposTEF.Dedicado;
                // NomeCartao and NomeRede both come from NomeInstituicao.
                NomeCartao = Util.SubstringEx(transacaoQRBeltaro.NomeInstituicao, 20);
                NomeRede = Util.SubstringEx(transacaoQRBeltaro.NomeInstituicao, 20);
                DescontoDadoAdministradoraCartao = transacaoQRBeltaro.ValorDesconto;
                FuncaoEspecificaTEF = transacaoQRBeltaro.FuncaoTEFUsada;
                CNPJRedeAdquirente = transacaoQRBeltaro.CNPJRedeAdquirente;
                if (transacaoQRBeltaro.DataHora > DateTime.MinValue)
                    DataHoraTransacao = transacaoQRBeltaro.DataHora;
                if (transacaoQRBeltaro.NumeroParcelas > 0)
                    NumeroParcelas = (short)transacaoQRBeltaro.NumeroParcelas;
                else
                    NumeroParcelas = 1;
                ValorSaque = transacaoQRBeltaro.ValorSaque;
                Comprovante1Via = transacaoQRBeltaro.ComprovanteVia1;
                Comprovante2Via = transacaoQRBeltaro.ComprovanteVia2;

                if (CacheDados.GerenciadorTEF_QRBeltaro != null && CacheDados.GerenciadorTEF_QRBeltaro.Id > 0)
                    GerenciadorId = CacheDados.GerenciadorTEF_QRBeltaro.Id;

                IdEndToEnd = transacaoQRBeltaro.IdEndToEnd;

            }
        }

        public DetalhePagamentoCartao()
        {
            // Every other constructor runs this first, which makes the creation moment the
            // fallback transaction time.
            DataHoraTransacao = DateTime.Now;
        }

        #endregion

        #region GetHashCode e Equals

        /// <summary>
        /// Compara a igualdade de todas as propriedades deste objeto com o informado
        /// </summary>
        /// <param name="obj">Objeto a ser comparado</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // Any other runtime type, subclasses included, is unequal.
            if (obj == null || obj.GetType() != GetType()) return false;

            //pega as propriedades
            System.Reflection.PropertyInfo[] propriedades = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            //percorre as propriedades, mas apenas primitivos, string e DateTime serao avaliados
            foreach (var prop in propriedades.Cast<System.Reflection.PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive ||
                new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                // The filter keeps only properties typed primitive (int, short, double, bool),
                // string, DateTime or TimeSpan. Enums, references such as Cartao and Pagamento,
                // and the object-typed DadosTransacaoTEF are skipped. Id is included, so two
                // records with identical data but different Id are unequal.
                var valor1 = prop.GetValue(this, null);
                var valor2 = prop.GetValue(obj, null);

                if (valor1 != null && valor2 != null)
                {
                    // Non-null values use their own Equals; doubles must match exactly, so a
                    // ValorSaque of 0.30000000000000004 differs from 0.3.
                    if (!valor1.Equals(valor2)) return false;
                }
                else if (!(valor1 == null && valor2 == null) && //nao um null
                    ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null))) //misturando null e nao null
                {
                    // Reached only when exactly one side is null, for example NSUHost null on one
                    // record and "" on the other; both null counts as equal and the loop goes on.
                    return false;
                }
            }
            // No compared property differed.
            return true;
        }

        /// <summary>
        /// Retorna o HashCode deste objeto baseado nos valores de todas as suas propriedades
        /// </summary>
        /// <returns>o HashCode deste objeto</returns>
        public override int GetHashCode()
        {
            //pega as propriedades
            var todasProps = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive ||
                new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            // The properties use the same type filter as Equals and are sorted by name, so values
            // always land in the same slot order. Each property adds a "{i}|" slot; three
            // properties give "{0}|{1}|{2}|".
            string sFormat = string.Empty;
            object[] os = new object[todasProps.Count()];
            int i = 0;
            foreach (var prop in todasProps)
            {
                sFormat += "{" + i + "}|";
                // string.Format writes null as empty text and formats numbers and dates with the
                // current culture. Equal values give equal text, so objects that are Equal also
                // hash alike.
                os[i] = prop.GetValue(this, null);
                i++;
            }

            // The hash follows every compared property, so a record changed while inside a hashed
            // set or dictionary stays filed under its old hash; set its values before adding it.
            return string.Format(sFormat, os).GetHashCode();
        }

        #endregion

    }
}
