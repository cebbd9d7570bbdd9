/*
 * Persistent entities for print queues, fiscal device queues, images, purchase items, per-employee
 * cashier closing entries, pre-bill cards and card payment managers, plus one in-memory helper
 * that groups leftover sale items. Their public members are virtual, which NHibernate needs to
 * build lazy proxies. Every enum-typed property has a paired short property that casts both ways
 * over the same value, so both views stay in sync. Several entities compare and hash by reflection
 * over their public primitive, string, DateTime and TimeSpan properties. Computed getters are
 * included in that comparison, so some of them read CacheDados while an Equals call runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Print queue entity, with the value-based Equals and GetHashCode repeated in the other
    /// entities below.
    /// </summary>
    public class FilaImpressao
    {
        public virtual int Id { get; set; }

        public virtual string Descricao { get; set; }

        public virtual int NumeroColunasImpressao { get; set; }

        public virtual string MensagemAvisoErro { get; set; }

        public virtual bool Ativa { get; set; }

        /// <summary>
        /// Type.IsPrimitive is false for enum types, so reflection equality skips this property.
        /// The queue type still takes part in equality through the short TipoFilaNumerico below.
        /// </summary>
        public virtual TiposFilaImpressao TipoFila { get; set; }
        /// <summary>
        /// Short view of TipoFila. Both properties read and write the same value, so assigning
        /// either one changes the other.
        /// </summary>
        public virtual short TipoFilaNumerico
        {
            get
            {
                return (short)TipoFila;
            }
            // The cast does no validation. Any short is stored as it is, including numbers with no
            // named member in TiposFilaImpressao.
            set
            {
                this.TipoFila = (TiposFilaImpressao)value;
            }
        }

        #region [ "IComparable" ]

        /// <summary>
        /// Two instances are equal when they have the same runtime type and every public instance
        /// property of a primitive, string, DateTime or TimeSpan type holds equal values.
        /// References to other entities, enums, arrays and other types are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // GetType() returns the runtime type, so a subclass instance never equals a base-class
            // instance, even when every compared value matches.
            if (obj == null || obj.GetType() != GetType())
                return false;

            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            // The Type array is rebuilt for every property checked. The filter keeps double, bool,
            // int, short and the like, because they are primitive, and keeps string, DateTime and
            // TimeSpan by name.
            foreach (var pInfo in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valorThis = pInfo.GetValue(this, null);
                var valorOutro = pInfo.GetValue(obj, null);

                // Boxed value types are never null, so only string properties can reach the null
                // branches. Two null strings count as equal, while null against "" does not.
                if (valorThis != null && valorOutro != null)
                {
                    if (!valorThis.Equals(valorOutro))
                        return false;
                }
                else if ((valorThis == null && valorOutro != null)
                    || (valorThis != null && valorOutro == null))
                {
                    // A null on only one side makes the objects unequal.
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorting by name gives the same order on every call, so equal objects build the same
            // text. GetProperties alone does not guarantee an order.
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var fmtString = string.Empty;
            var valoresProps = new object[properties.Count()];
            var i = 0;

            foreach (var pInfo in properties)
            {
                // The escaped braces produce "{0}|", then "{1}|", and so on. With three properties
                // the template is "{0}|{1}|{2}|".
                fmtString += string.Format("{{{0}}}|", i);

                valoresProps[i] = pInfo.GetValue(this, null);

                i++;
            }

            // string.Format writes a null string as empty and formats doubles in the current
            // culture. The hash follows the object's current values, so keep those values
            // unchanged while the object is a key in a hashed collection.
            var h = string.Format(fmtString, valoresProps).GetHashCode();

            return h;
        }

        #endregion // [ "IComparable" ]
    }

    /// <summary>
    /// Fiscal device queue. Equality and hashing work the same way as in FilaImpressao, over Id,
    /// IdVenda, MonitoramentoAtivo, Descricao and MensagemAvisoErro.
    /// </summary>
    public class FilaSAT
    {
        public virtual int Id { get; set; }

        public virtual string Descricao { get; set; }

        public virtual bool MonitoramentoAtivo { get; set; }

        public virtual string MensagemAvisoErro { get; set; }

        public virtual int IdVenda { get; set; }

        #region [ "IComparable" ]

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var pInfo in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valorThis = pInfo.GetValue(this, null);
                var valorOutro = pInfo.GetValue(obj, null);

                if (valorThis != null && valorOutro != null)
                {
                    if (!valorThis.Equals(valorOutro))
                        return false;
                }
                else if ((valorThis == null && valorOutro != null)
                    || (valorThis != null && valorOutro == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var fmtString = string.Empty;
            var valoresProps = new object[properties.Count()];
            var i = 0;
            
            foreach (var pInfo in properties)
            {
                fmtString += string.Format("{{{0}}}|", i);

                valoresProps[i] = pInfo.GetValue(this, null);

                i++;
            }

            // Sorted by name the order is Descricao, Id, IdVenda, MensagemAvisoErro,
            // MonitoramentoAtivo. Id 3, IdVenda 10, Descricao "SAT", a null message and monitoring
            // on give the text "SAT|3|10||True|", which is then hashed.
            var h = string.Format(fmtString, valoresProps).GetHashCode();

            return h;
        }

        #endregion // [ "IComparable" ]
    }

    /// <summary>
    /// Stores image bytes in Arquivo. It has no Equals override, so instances compare by reference.
    /// </summary>
    public class Imagem
    {
        public virtual int Id { get; set; }

        public virtual string Descricao { get; set; }

        public virtual byte[] Arquivo { get; set; }
    }

    public class ItemCompra
    {
        #region [ "Campos" ]

        #region [ "Repetidos/Derivados" ]

        /// <summary>
        /// Derived at read time from the cache and never stored. Fuel takes precedence over
        /// product, and each counts only when its Id is positive, so a reference that is set but
        /// unsaved (Id 0) is ignored. With neither present the result is an empty string.
        /// </summary>
        public virtual string CodigoFiscal
        {
            get
            {
                if (Combustivel != null && Combustivel.Id > 0)
                {
                    // Fuel items are looked up under the AbastecimentoAutomacao entity kind, not a
                    // fuel-specific one.
                    return CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.AbastecimentoAutomacao, Combustivel);
                }
                else if (Produto != null && Produto.Id > 0)
                {
                    return CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, Produto);
                }
                else
                    return string.Empty;
            }
        }
        #endregion // [ "Repetidos/Derivados" ]


        public virtual int Id { get; set; }

        public virtual Compra Compra { get; set; }

        public virtual double Quantidade { get; set; }

        public virtual double QuantidadeTotalUnidades { get; set; }
        
        public virtual double ValorTotal { get; set; }

        public virtual double PrecoRetencao { get; set; }

        public virtual double ValorICMS { get; set; }

        public virtual double ValorICMSSubstituicaoTributaria { get; set; }

        public virtual double ValorICMSSubstituto { get; set; }

        public virtual double PrecoUnitario { get; set; }

        public virtual Produto Produto { get; set; }

        public virtual Combustivel Combustivel { get; set; }

        #endregion // [ "Campos" ]

        #region [ "IComparable" ]

        /// <summary>
        /// The compared set includes the derived string CodigoFiscal, so comparing two purchase
        /// items calls CacheDados.ObterCodigoFiscalItem on both. The Compra, Produto and
        /// Combustivel references are not compared themselves.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var pInfo in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valorThis = pInfo.GetValue(this, null);
                var valorOutro = pInfo.GetValue(obj, null);

                if (valorThis != null && valorOutro != null)
                {
                    if (!valorThis.Equals(valorOutro))
                        return false;
                }
                else if ((valorThis == null && valorOutro != null)
                    || (valorThis != null && valorOutro == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var fmtString = string.Empty;
            var valoresProps = new object[properties.Count()];
            var i = 0;
            
            foreach (var pInfo in properties)
            {
                fmtString += string.Format("{{{0}}}|", i);

                valoresProps[i] = pInfo.GetValue(this, null);

                i++;
            }

            var h = string.Format(fmtString, valoresProps).GetHashCode();

            return h;
        }

        #endregion // [ "IComparable" ]
    }

    /// <summary>
    /// One line of an employee's cashier closing: an amount paid either by a card (Cartao) or by a
    /// fixed payment form. WPF binding can use its derived description, editability and background
    /// colour.
    /// </summary>
    public class ItemFechamentoCaixaFuncionario
    {
        public virtual int Id { get; set; }

        public virtual Funcionario Funcionario { get; set; }

        public virtual FormasPagamentoFechamentoCaixa FormaPagamentoFechamentoCaixa { get; set; }
        /// <summary>
        /// Short view of FormaPagamentoFechamentoCaixa. It is the only way the payment form takes
        /// part in equality, because the enum is skipped.
        /// </summary>
        public virtual short FormaPagamentoFechamentoCaixaNumerico
        {
            get
            {
                return (short)FormaPagamentoFechamentoCaixa;
            }
            set
            {
                this.FormaPagamentoFechamentoCaixa = (FormasPagamentoFechamentoCaixa)value;
            }
        }

        public virtual Cartao Cartao { get; set; }

        public virtual double Valor { get; set; }


        /// <summary>
        /// A card with a positive Id overrides the payment form, and the card's own Descricao is
        /// shown. Otherwise a fixed label is picked from the form.
        /// </summary>
        public virtual string DescricaoFormaPgto
        {
            get
            {
                if (Cartao != null && Cartao.Id > 0)
                {
                    return Cartao.Descricao;
                }
                else
                {
                    string ret = string.Empty;

                    switch (FormaPagamentoFechamentoCaixa)
                    {
                        case FormasPagamentoFechamentoCaixa.Dinheiro:
                            ret = "Dinheiro";
                            break;
                        case FormasPagamentoFechamentoCaixa.ChequeAVista:
                            ret = "Cheque à vista";
                            break;
                        case FormasPagamentoFechamentoCaixa.ChequePreDatado:
                            ret = "Cheque pré-datado";
                            break;
                        case FormasPagamentoFechamentoCaixa.NotaPrazo:
                            ret = "Nota a Prazo (Requisições)";
                            break;
                        case FormasPagamentoFechamentoCaixa.CartaFrete:
                            ret = "Carta Frete";
                            break;
                        case FormasPagamentoFechamentoCaixa.Despesa:
                            ret = "Despesa";
                            break;
                        // A form without a label here, such as a card form with no saved card,
                        // gives an empty string.
                        default:
                            break;
                    }

                    return ret;
                }
            }
        }

        /// <summary>
        /// Amounts for NotaPrazo and CartaFrete are read-only. Every other form, including card
        /// forms, is editable.
        /// </summary>
        public virtual bool ValorEditavel
        {
            get
            {
                if (FormaPagamentoFechamentoCaixa == FormasPagamentoFechamentoCaixa.NotaPrazo
                    || FormaPagamentoFechamentoCaixa == FormasPagamentoFechamentoCaixa.CartaFrete)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            // Assignments are ignored, so the value always comes from
            // FormaPagamentoFechamentoCaixa.
            set
            {
            }
        }

        /// <summary>
        /// White when editable and LightGray when not. The brush type is not primitive, so it stays
        /// out of equality.
        /// </summary>
        public virtual System.Windows.Media.SolidColorBrush BackgroundColor
        {
            get
            {
                if (ValorEditavel)
                {
                    return System.Windows.Media.Brushes.White;
                }
                else
                {
                    return System.Windows.Media.Brushes.LightGray;
                }
            }
        }

        #region [ "IComparable" ]

        /// <summary>
        /// Besides the stored values, the comparison covers the derived DescricaoFormaPgto (string)
        /// and ValorEditavel (bool). Reading DescricaoFormaPgto touches Cartao when it is set.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var pInfo in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valorThis = pInfo.GetValue(this, null);
                var valorOutro = pInfo.GetValue(obj, null);

                if (valorThis != null && valorOutro != null)
                {
                    if (!valorThis.Equals(valorOutro))
                        return false;
                }
                else if ((valorThis == null && valorOutro != null)
                    || (valorThis != null && valorOutro == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var fmtString = string.Empty;
            var valoresProps = new object[properties.Count()];
            var i = 0;
            
            foreach (var pInfo in properties)
            {
                fmtString += string.Format("{{{0}}}|", i);

                valoresProps[i] = pInfo.GetValue(this, null);

                i++;
            }

            var h = string.Format(fmtString, valoresProps).GetHashCode();

            return h;
        }

        #endregion // [ "IComparable" ]
    }

    /// <summary>
    /// Pre-bill card, identified by a barcode and linked to a PreConta while consumption is open.
    /// Its state moves through the SituacoesFichaPreConta values.
    /// </summary>
    public class FichaPreConta
    {
        public virtual int Id { get; set; }

        public virtual string CodigoBarras { get; set; }

        public virtual SituacoesFichaPreConta Situacao { get; set; }
        /// <summary>
        /// Short view of Situacao. The enum itself is skipped by equality, so the situation is
        /// compared through this value.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get
            {
                return (short)Situacao;
            }
            set
            {
                this.Situacao = (SituacoesFichaPreConta)value;
            }
        }

        public virtual PreConta PreConta { get; set; }

        /// <summary>
        /// Used only to label the situation text below. A value of zero or less means no terminal
        /// number is shown.
        /// </summary>
        public virtual int NumeroTerminalEditando { get; set; }

        public virtual bool Ativa { get; set; }

        public virtual string MotivoInativacao { get; set; }

        public virtual bool ReservadaParaSaldoRemanescente { get; set; }

        public virtual int HashCodePAFECF { get; set; }

        public virtual bool ReservadaParaIntegradorExterno { get; set; }

        #region [ "Derivado" ]

        /// <summary>
        /// True only when a PreConta is linked and its integrator is Autoatendimento. With no
        /// PreConta the result is false.
        /// </summary>
        public virtual bool ReservadaParaAutoatendimento
        {
            get
            {
                if (PreConta != null)
                    return PreConta.IntegradorPreConta == IntegradoresPreConta.Autoatendimento;
                else
                    return false;
            }
        }
        #endregion // [ "Derivado" ]

        #region [ "Derivados" ]

        public virtual string DescricaoSituacao
        {
            get
            {
                switch (Situacao)
                {
                    case SituacoesFichaPreConta.Livre:
                        return "Livre";
                    case SituacoesFichaPreConta.ConsumoAberto:
                        return "Consumo Aberto";
                    case SituacoesFichaPreConta.EmEdicaoNoPDA:
                        // With NumeroTerminalEditando 4 the text is "Em edição no PDA 4". With 0
                        // the number is left out, but the space before it stays, giving "Em edição
                        // no PDA ".
                        return string.Format("Em edição no PDA {0}", (NumeroTerminalEditando <= 0 ? string.Empty : NumeroTerminalEditando.ToString()));

                    case SituacoesFichaPreConta.EmProcessoBaixaNoPDV:
                        return string.Format("Em baixa no PDV {0}", (NumeroTerminalEditando <= 0 ? string.Empty : NumeroTerminalEditando.ToString()));

                    default:
                        // Reached by any short stored through SituacaoNumerica that has no case
                        // above.
                        return "Situação desconhecida";
                }
            }
        }

        #endregion // [ "Derivados" ]

        #region [ "IComparable" ]

        /// <summary>
        /// The derived bool ReservadaParaAutoatendimento and string DescricaoSituacao are compared
        /// too, so a change in the linked PreConta's integrator can change the result. The PreConta
        /// reference itself is not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var pInfo in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valorThis = pInfo.GetValue(this, null);
                var valorOutro = pInfo.GetValue(obj, null);

                if (valorThis != null && valorOutro != null)
                {
                    if (!valorThis.Equals(valorOutro))
                        return false;
                }
                else if ((valorThis == null && valorOutro != null)
                    || (valorThis != null && valorOutro == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var fmtString = string.Empty;
            var valoresProps = new object[properties.Count()];
            var i = 0;
            
            foreach (var pInfo in properties)
            {
                fmtString += string.Format("{{{0}}}|", i);

                valoresProps[i] = pInfo.GetValue(this, null);

                i++;
            }

            var h = string.Format(fmtString, valoresProps).GetHashCode();

            return h;
        }

        #endregion // [ "IComparable" ]
    }

    /// <summary>
    /// Card payment (TEF) manager setup: the request and response folders, the executable and the
    /// communication type used to talk to it.
    /// </summary>
    public class GerenciadorTEF
    {
        public virtual int Id { get; set; }

        public virtual string Descricao { get; set; }

        public virtual string Bandeira { get; set; }

        public virtual string PastaRequisicao { get; set; }

        public virtual string PastaResposta { get; set; }

        public virtual string Executavel { get; set; }

        public virtual TiposComunicacaoTEF TipoComunicacaoTEF { get; set; }
        /// <summary>
        /// Short view of TipoComunicacaoTEF, and the only form in which the communication type
        /// takes part in equality.
        /// </summary>
        public virtual short TipoComunicacaoTEFNumerico
        {
            get
            {
                return (short)TipoComunicacaoTEF;
            }
            set
            {
                this.TipoComunicacaoTEF = (TiposComunicacaoTEF)value;
            }
        }

        public virtual int IdGerenciadorUtilizado { get; set; }

        public virtual string NomeApresentacao { get; set; }

        #region [ "Derivados" ]

        /// <summary>
        /// A name configured in CacheDados for this Id wins over NomeApresentacao. A null
        /// dictionary or a missing key falls back to NomeApresentacao.
        /// </summary>
        public virtual string NomeTela
        {
            get
            {
                if (CacheDados.NomesConfiguradosGerenciadoresTEF != null
                    && CacheDados.NomesConfiguradosGerenciadoresTEF.ContainsKey(Id))
                {
                    return CacheDados.NomesConfiguradosGerenciadoresTEF[Id];
                }
                else
                    return NomeApresentacao;
            }
        }

        /// <summary>
        /// An entity reference, so it is ignored by Equals and GetHashCode.
        /// </summary>
        public virtual GerenciadorTEFDiscado GerenciadorTEFDiscadoCorrespondente { get; set; }

        #endregion // [ "Derivados" ]

        #region [ "IComparable" ]

        /// <summary>
        /// NomeTela is a string getter, so it is compared and hashed as well. The same two managers
        /// can therefore compare differently before and after
        /// CacheDados.NomesConfiguradosGerenciadoresTEF changes.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var pInfo in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valorThis = pInfo.GetValue(this, null);
                var valorOutro = pInfo.GetValue(obj, null);

                if (valorThis != null && valorOutro != null)
                {
                    if (!valorThis.Equals(valorOutro))
                        return false;
                }
                else if ((valorThis == null && valorOutro != null)
                    || (valorThis != null && valorOutro == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var fmtString = string.Empty;
            var valoresProps = new object[properties.Count()];
            var i = 0;

            foreach (var pInfo in properties)
            {
                fmtString += string.Format("{{{0}}}|", i);

                valoresProps[i] = pInfo.GetValue(this, null);

                i++;
            }

            var h = string.Format(fmtString, valoresProps).GetHashCode();

            return h;
        }

        #endregion // [ "IComparable" ]
    }

    #region [ "Classes de Apoio" ]

    /// <summary>
    /// Groups leftover sale items that share a fuel, nozzle or product, and tracks how much of the
    /// group has already gone onto issued receipts. It is not an entity: the members are not
    /// virtual and there is no Equals override, so instances compare by reference.
    /// </summary>
    public class GrupoItensSaldoRemanescente
    {
        public Combustivel Combustivel { get; set; }

        public Bico Bico { get; set; }

        public Produto Produto { get; set; }

        /// <summary>
        /// A null list makes every total below return 0.
        /// </summary>
        public List<ItemVendaResumido> ItensVenda { get; set; }

        public double PrecoUnitario { get; set; }

        public string DescricaoCombustivel
        {
            get
            {
                if (Combustivel == null || Combustivel.Descricao == null)
                    return string.Empty;
                else
                    return Combustivel.Descricao;
            }
        }

        public string DescricaoProduto
        {
            get
            {
                if (Produto == null || Produto.Descricao == null)
                    return string.Empty;
                else
                    return Produto.Descricao;
            }
        }

        /// <summary>
        /// Sums all quantities first and rounds once, to three decimals.
        /// </summary>
        public double QuantidadeTotal
        {
            get
            {
                if (ItensVenda == null)
                    return 0;

                return Math.Round(ItensVenda.Sum(i => i.Quantidade), 3);
            }
        }

        /// <summary>
        /// Each item's line value is priced with the item's own PrecoUnitario, never the group's,
        /// and passed through Util.TruncarValor at two places.
        /// </summary>
        public double ValorTotal
        {
            get
            {
                if (ItensVenda == null)
                    return 0;

                double retValor = 0;
                foreach (var item in ItensVenda)
                {
                    // The running total is rounded to two decimals after every addition, so double
                    // drift does not build up. Lines of 4.99 and 2.50 give 7.49.
                    retValor = Math.Round(retValor + Util.TruncarValor(item.Quantidade * item.PrecoUnitario, 2), 2);
                }

                return retValor;
            }
        }

        /// <summary>
        /// Total minus what issued receipts already cover, rounded to two places. A total of 50.00
        /// with 20.00 issued leaves 30.00.
        /// </summary>
        public double ValorRestante
        {
            get
            {
                return Math.Round(this.ValorTotal - this.ValorTotalCuponsEmitidos, 2);
            }
        }

        /// <summary>
        /// Same source as QuantidadeTotal, but here the sum is rounded to three decimals after each
        /// addition instead of once at the end.
        /// </summary>
        public double QtdTotalItens
        {
            get
            {
                if (ItensVenda == null)
                    return 0;

                double qtdTotal = 0;
                foreach (var item in ItensVenda)
                {
                    qtdTotal = Math.Round(qtdTotal + item.Quantidade, 3);
                }

                return qtdTotal;
            }
        }

        public double QtdItensRestante
        {
            get
            {
                // The remainder is rounded to three places, like the totals. A total of
                // 10.126 with 2 issued gives 8.126.
                return Math.Round(this.QtdTotalItens - this.SomaQtdItensCuponsEmitidos, 3);
            }
        }

        public int QtdCuponsRestantes
        {
            get
            {
                // Null or empty lists give 0. Otherwise one receipt is counted per item, and the
                // result is not clamped, so it goes negative when QtdCuponsEmitidos exceeds the
                // item count.
                if (Util.IsNullOrEmpty(ItensVenda))
                    return 0;

                return this.ItensVenda.Count - this.QtdCuponsEmitidos;
            }
        }

        #region [ "Campos Auxiliares" ]

        /// <summary>
        /// None of these are computed here. The caller must update all three as receipts are
        /// issued, or the remaining values above stay at the full totals.
        /// </summary>
        public double ValorTotalCuponsEmitidos { get; set; }
        
        public double SomaQtdItensCuponsEmitidos { get; set; }

        public int QtdCuponsEmitidos { get; set; }

        #endregion // [ "Campos Auxiliares" ]
    }

    #endregion // [ "Classes de Apoio" ]
}
