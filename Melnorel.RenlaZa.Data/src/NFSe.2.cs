/*
 * Holds NFSe data on top of DocumentoFiscal and compares instances by value through reflection.
 * Equals and GetHashCode read every public instance property, inherited ones included, whose type
 * is primitive, string, DateTime or TimeSpan. The nullable DataHoraProximaConsultaSituacao and
 * both enum-typed situations fall outside that filter. The situations enter only through their
 * short mirrors, and TextoXMLRecebidoPrefeitura, being a string, is compared in full.
 */
namespace Melnorel.RenlaZa.Data
{
    using Melnorel.RenlaZa.Data.Enum;
    using System;
    using System.Linq;
    public class NFSe : DocumentoFiscal
    {
        public NFSe() {}

        #region Propriedades
        /// <summary>
        /// DateTime? is neither primitive nor in the type list, so this value never affects Equals
        /// or GetHashCode.
        /// </summary>
        public virtual DateTime? DataHoraProximaConsultaSituacao { get; set; }

        public virtual DateTime DataHoraUltimaConsultaSituacao { get; set; }

        public virtual string DescricaoMotivoRejeicao { get; set; }

        public virtual string ProtocoloSolicitacaoGeracao { get; set; }

        public virtual string CodigoVerificacaoGeracao { get; set; }

        public virtual SituacoesCancelamentoNFSe SituacaoCancelamentoNFSe { get; set; }

        public virtual SituacoesProcessamentoRPS SituacaoProcessamentoRPS { get; set; }

        public virtual long NumeroNFSe { get; set; }

        public virtual string Serie { get; set; }

        public virtual long NumeroRPS { get; set; }

        public virtual short NumeroTerminalEmissor { get; set; }

        /// <summary>
        /// Reads and writes SituacaoProcessamentoRPS as a short, with no check that the number is a
        /// defined member. It is how that situation takes part in equality.
        /// </summary>
        public virtual short SituacaoProcessamentoRPSNumerica
        {
            get { return (short)SituacaoProcessamentoRPS; }
            set { SituacaoProcessamentoRPS = (SituacoesProcessamentoRPS)value; }
        }

        /// <summary>
        /// Same short mirror for SituacaoCancelamentoNFSe, and the only form in which it reaches
        /// Equals and GetHashCode.
        /// </summary>
        public virtual short SituacaoCancelamentoNFSeNumerica
        {
            get { return (short)SituacaoCancelamentoNFSe; }
            set { SituacaoCancelamentoNFSe = (SituacoesCancelamentoNFSe)value; }
        }
        public virtual double ValorTotalLiquido { get; set; }

        public virtual string TextoXMLRecebidoPrefeitura { get; set; }
        #endregion

        #region Métodos

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type, so an NFSe never equals an instance of another
            // DocumentoFiscal subclass.
            if (obj == null || obj.GetType() != GetType()) return false;

            // GetProperties also returns public properties declared in DocumentoFiscal, so
            // qualifying base-class values are compared too.
            foreach (System.Reflection.PropertyInfo info in GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valOriginal = info.GetValue(this, null);
                var valComp = info.GetValue(obj, null);

                // Two null strings count as equal. A null on one side only ends the comparison
                // with false.
                if (valOriginal != null && valComp != null)
                {
                    if (!valOriginal.Equals(valComp))
                        return false;
                }
                else if ((valOriginal == null && valComp != null) ||
                         (valOriginal != null && valComp == null))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Sorted by name so the same values always land in the same format positions.
            var props = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Cast<System.Reflection.PropertyInfo>()
            .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
            .OrderBy(p => p.Name);


            var propsFormat = String.Empty;

            var propsValues = new object[props.Count()];

            int count = 0;

            foreach (var prop in props)
            {
                // With two properties the format becomes "{0}|{1}|". A null value formats as empty
                // text.
                propsFormat += "{" + count.ToString() + "}|";
                propsValues[count] = prop.GetValue(this, null);

                count++;
            }

            // Formatting follows the current culture for doubles such as ValorTotalLiquido and for
            // DateTime values.
            return string.Format(propsFormat, propsValues).GetHashCode();

        }

        #endregion

    }
}
