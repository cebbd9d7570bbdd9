/*
 * Holds a service invoice: the RPS number and the returned invoice number, the received XML text,
 * query timing, generation protocol and verification code, and two enum states with short twins.
 * All of it is plain settable properties. Equality and hashing use the same reflection filter as
 * the other entities, which takes primitives, strings, DateTime and TimeSpan and leaves out enums
 * and nullable values.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;
namespace Melnorel.RenlaZa.Data {
    
    public class NFSe : DocumentoFiscal {
        
        public virtual long NumeroNFSe {
            get; set;
        }
        
        public virtual string Serie {
            get; set;
        }
        
        public virtual long NumeroRPS {
            get; set;
        }
        
        public virtual double ValorTotalLiquido {
            get; set;
        }
        
        public virtual string TextoXMLRecebidoPrefeitura {
            get; set;
        }
        
        public virtual short NumeroTerminalEmissor {
            get; set;
        }
        
        /// <summary>
        /// This is DateTime? and so is excluded from Equals, while DataHoraUltimaConsultaSituacao
        /// below is a plain DateTime and is compared.
        /// </summary>
        public virtual DateTime? DataHoraProximaConsultaSituacao {
            get; set;
        }
        
        public virtual DateTime DataHoraUltimaConsultaSituacao {
            get; set;
        }
        
        public virtual string ProtocoloSolicitacaoGeracao {
            get; set;
        }
        
        public virtual string CodigoVerificacaoGeracao {
            get; set;
        }

        public virtual string DescricaoMotivoRejeicao {
            get; set;
        }
        
        public virtual SituacoesProcessamentoRPS SituacaoProcessamentoRPS {
            get; set;
        }

        /// <summary>
        /// The enum and the short share one stored value, with no check that the short names a
        /// defined SituacoesProcessamentoRPS member; only the short form enters Equals and
        /// GetHashCode.
        /// </summary>
        public virtual short SituacaoProcessamentoRPSNumerica {
            get {
				return (short) SituacaoProcessamentoRPS;
			}
			set {
				SituacaoProcessamentoRPS = (SituacoesProcessamentoRPS) value;
			}
        }
        
        public virtual SituacoesCancelamentoNFSe SituacaoCancelamentoNFSe {
            get; set;
        }
        /// <summary>
        /// Same two-way cast for the cancellation state.
        /// </summary>
        public virtual short SituacaoCancelamentoNFSeNumerica {
            get {
				return (short) SituacaoCancelamentoNFSe;
			}
			set {
				SituacaoCancelamentoNFSe = (SituacoesCancelamentoNFSe) value;
			}
        }
        
        #region Overrides

        public override bool Equals(object obj) {
            return (this == obj) || (((obj != null) &&
                        (obj.GetType().Equals(GetType()))) &&
                        (from p in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>() where p.PropertyType.IsPrimitive || new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType) select p).All(p => Equals(p.GetValue(this, null), p.GetValue(obj, null))));
        }
        
        /// <summary>
        /// TextoXMLRecebidoPrefeitura is a string property, so the whole received XML text is part
        /// of the formatted string being hashed, next to every other compared value.
        /// </summary>
        public override int GetHashCode() {
            var props = from p in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>() where p.PropertyType.IsPrimitive || new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType) orderby p.Name select p;
            string formatString = string.Empty;
            object[] obData = new object[props.Count()];
            int x = 0;
            foreach (System.Reflection.PropertyInfo prop in props) {
                formatString += "{" + x + "}|";
                obData[x] = prop.GetValue(this, null);
                x++;
            }             
            return string.Format(formatString, obData).GetHashCode();
        }
        
        #endregion
    }
}
