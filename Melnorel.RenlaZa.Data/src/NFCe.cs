/*
 * Holds the state of one consumer electronic invoice through its generation, cancellation,
 * number-handling and contingency-sending steps, as plain settable properties with no logic
 * linking them. Each enum-valued state has a short twin that reads and writes the same value
 * through a cast, so the enum and its number never diverge. Equals and GetHashCode pick properties
 * by reflection, and that shared filter decides which of these fields make two invoices equal.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;
namespace Melnorel.RenlaZa.Data {
    
    public class NFCe : DocumentoFiscal {
        
        public virtual long Numero {
            get; set;
        }
        
        public virtual string Serie {
            get; set;
        }
        
        public virtual string ChaveAcesso {
            get; set;
        }
        
        public virtual double ValorTotalLiquido {
            get; set;
        }
        
        public virtual string DescricaoMotivoRejeicao {
            get; set;
        }
        
        public virtual DateTime? DataHoraProximaConsultaSituacao {
            get; set;
        }
        
        public virtual DateTime? DataHoraUltimaConsultaSituacao {
            get; set;
        }
        
        public virtual short NumeroTerminalEmissor {
            get; set;
        }
        
        /// <summary>
        /// Venda que deu origem a esta Nota Fiscal
        /// </summary>
        public virtual int IdVendaOrigem {
            get; set;
        }
        
        /// <summary>
        /// Being Nullable&lt;Int32&gt;, this value is neither primitive nor one of the listed
        /// types, so Equals and GetHashCode ignore it; the same holds for every DateTime? property
        /// here.
        /// </summary>
        public virtual Nullable<Int32> IdNotaSubstituta {
            get; set;
        }
        public virtual short QtdErrosEnvioContingencia {
            get; set;
        }
        
        public virtual DateTime? DataHoraProximaTentativaEnvioContingencia {
            get; set;
        }
        
        public virtual string ProtocoloAutorizacaoGeracao {
            get; set;
        }
        
        public virtual DateTime DataHoraAutenticacao {
            get; set;
        }
        
        public virtual DateTime DataHoraEmissao {
            get; set;
        }
        
        public virtual DateTime DataHoraAutorizacao {
            get; set;
        }
        public virtual int CodigoRetornoSefazGeracao {
            get; set;
        }
        
        public virtual SituacoesEnvioGeracaoNFCe SituacaoEnvioGeracao {
            get; set;
        }
        /// <summary>
        /// The cast has no range check: a short such as 99 that matches no enum member is stored as
        /// is and read back as 99. Enum-typed properties are skipped by the reflection filter in
        /// Equals, so this short twin is what brings the generation-send state into equality and
        /// hashing.
        /// </summary>
        public virtual short SituacaoEnvioGeracaoNumerica {
            get {
				return (short) SituacaoEnvioGeracao;
			}
			set {
				SituacaoEnvioGeracao = (SituacoesEnvioGeracaoNFCe) value;
			}
        }
        
        public virtual SituacoesAutorizacaoGeracaoNFCe SituacaoAutorizacaoGeracao {
            get; set;
        }
        public virtual short SituacaoAutorizacaoGeracaoNumerica {
            get {
				return (short) SituacaoAutorizacaoGeracao;
			}
			set {
				SituacaoAutorizacaoGeracao = (SituacoesAutorizacaoGeracaoNFCe) value;
			}
        }
        
        public virtual int CodigoRetornoSefazCancelamento {
            get; set;
        }
        
        public virtual SituacoesEnvioCancelamentoNFCe SituacaoEnvioCancelamento {
            get; set;
        }
        public virtual short SituacaoEnvioCancelamentoNumerica {
            get {
				return (short) SituacaoEnvioCancelamento;
			}
			set {
				SituacaoEnvioCancelamento = (SituacoesEnvioCancelamentoNFCe) value;
			}
        }
        
        public virtual SituacoesAutorizacaoCancelamentoNFCe SituacaoAutorizacaoCancelamento {
            get; set;
        }
        public virtual short SituacaoAutorizacaoCancelamentoNumerica {
            get {
				return (short) SituacaoAutorizacaoCancelamento;
			}
			set {
				SituacaoAutorizacaoCancelamento = (SituacoesAutorizacaoCancelamentoNFCe) value;
			}
        }
                
        public virtual TiposUtilizacaoNumeroNFCe TipoUtilizacaoNumero {
            get; set;
        }
        public virtual short TipoUtilizacaoNumeroNumerico {
            get {
				return (short) TipoUtilizacaoNumero;
			}
			set {
				TipoUtilizacaoNumero = (TiposUtilizacaoNumeroNFCe) value;
			}
        }
        
        public virtual ResultadosTratamentoNumeroNFCe ResultadoTratamentoNumero {
            get; set;
        }
        public virtual short ResultadoTratamentoNumeroNumerico {
            get {
				return (short) ResultadoTratamentoNumero;
			}
			set {
				ResultadoTratamentoNumero = (ResultadosTratamentoNumeroNFCe) value;
			}
        }
        
        public virtual int QtdEnviosComandoTratamentoNumeroDescartado {
            get; set;
        }
        
        /// <summary>
        /// Like the other states, this enum has a short twin, which brings it into Equals and
        /// GetHashCode.
        /// </summary>
        public virtual TiposSituacaoNFCe TipoSituacao {
            get; set;
        }
        public virtual short TipoSituacaoNumerico {
            get {
				return (short) TipoSituacao;
			}
			set {
				TipoSituacao = (TiposSituacaoNFCe) value;
			}
        }
        public virtual string ProtocoloEnvioMIDe {
            get; set;
        }
        public virtual int CodigoMensagemSEFAZ {
            get; set;
        }
        public virtual string MensagemSEFAZ {
            get; set;
        }

        #region Overrides

        /// <summary>
        /// Two instances are equal when they are the same reference, or when they have exactly the
        /// same runtime type and every public property typed as a primitive (int, short, long,
        /// double, bool), string, DateTime or TimeSpan holds equal values, inherited ones included.
        /// The two-argument Equals here is the static object.Equals, so two nulls count as equal.
        /// </summary>
        public override bool Equals(object obj) {
            return (this == obj) || (((obj != null) &&
                        (obj.GetType().Equals(GetType()))) &&
                        (from p in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>() where p.PropertyType.IsPrimitive || new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType) select p).All(p => Equals(p.GetValue(this, null), p.GetValue(obj, null))));
        }
        
        public override int GetHashCode() {
            // Sorting by name fixes the order of values in the built string, so the hash does not
            // depend on the order in which reflection returns properties, and it covers the same
            // properties Equals compares.
            var props = from p in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>() where p.PropertyType.IsPrimitive || new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType) orderby p.Name select p;
            string formatString = string.Empty;
            object[] obData = new object[props.Count()];
            int x = 0;
            foreach (System.Reflection.PropertyInfo prop in props) {
                // For three properties the loop builds the format "{0}|{1}|{2}|", one numbered
                // slot per value followed by a bar.
                formatString += "{" + x + "}|";
                obData[x] = prop.GetValue(this, null);
                x++;
            }             
            // Null values format as empty text, and DateTime and double values format under the
            // current culture. The hash comes from mutable properties, so changing one while the
            // object is a key in a hash set or dictionary leaves it filed under its old hash.
            return string.Format(formatString, obData).GetHashCode();
        }
        
        #endregion        
    }
}
