/*
 * Stores a model-1 invoice: customer, bank slip, amounts, numbering, electronic-invoice key and
 * receipt data, the XML text, and two states kept as enums with short twins. Plain properties hold
 * all of it, with no rule linking one to another. Equals and GetHashCode compare by reflection
 * only the primitive, string, DateTime and TimeSpan properties, so Cliente, Boleto and the
 * nullable DataHoraAutenticacao play no part.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;
namespace Melnorel.RenlaZa.Data {
    
    public class NFModelo1 {
        
        public virtual int Id {
            get; set;
        }
        
        public virtual Pessoa Cliente {
            get; set;
        }
        
        public virtual Boleto Boleto {
            get; set;
        }
        
        public virtual DateTime DataVencimento {
            get; set;
        }
        
        public virtual double Valor {
            get; set;
        }
        
        public virtual int EmpresaId {
            get; set;
        }
        
        public virtual int PFWinId {
            get; set;
        }
        
        public virtual string NumeroSerie {
            get; set;
        }
        
        /// <summary>
        /// Kept as text; NFe converts it to a long through Util.ToInt64 when it is built from this
        /// invoice.
        /// </summary>
        public virtual string NumeroNf {
            get; set;
        }
        
        public virtual string Modelo {
            get; set;
        }
        
        /// <summary>
        /// A bool is primitive, so this is one of the values Equals compares.
        /// </summary>
        public virtual bool NotaAvulsa {
            get; set;
        }
        
        public virtual string ChaveAcessoNFe {
            get; set;
        }
        
        public virtual string NumeroReciboLoteNFe {
            get; set;
        }
        
        public virtual int CodigoNumericoNFe {
            get; set;
        }
        
        public virtual System.DateTime DataEmissao {
            get; set;
        }
        
        public virtual int CFOP {
            get; set;
        }
        
        public virtual string CPF_CNPJ_Destinatario {
            get; set;
        }
        
        public virtual short NumeroPDV {
            get; set;
        }
        
        public virtual SituacoesNotaFiscal Situacao {
            get; set;
        }
        /// <summary>
        /// The cast goes both ways without checks, so any short is accepted even if no
        /// SituacoesNotaFiscal member has that value. The enum-typed Situacao is skipped by the
        /// equality filter, so this twin is what makes the state count in Equals and GetHashCode.
        /// </summary>
        public virtual short SituacaoNumerica {
            get {
				return (short)Situacao;
			}
			set {
				Situacao = (SituacoesNotaFiscal)value;
			}
		}
        
        public virtual StatusNfPfWin StatusPFWin {
            get; set;
        }
        /// <summary>
        /// Same pattern for the PFWin status: StatusPFWin and this property share one stored value.
        /// </summary>
        public virtual short StatusPFWinNumerico {
            get {
				return (short)StatusPFWin;
			}
			set {
				StatusPFWin = (StatusNfPfWin)value;
			}
		}
        
        public virtual string MsgRetornoNfPFWin {
            get; set;
        }
        
        public virtual string XML {
            get; set;
        }
        
        public virtual DateTime? DataHoraAutenticacao {
            get; set;
        }
        
        public virtual string Protocolo {
            get; set;
        }
        
        #region Overrides

        public override bool Equals(object obj) {
            return (this == obj) || (((obj != null) &&
                        (obj.GetType().Equals(GetType()))) &&
                        (from p in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>() where p.PropertyType.IsPrimitive || new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType) select p).All(p => Equals(p.GetValue(this, null), p.GetValue(obj, null))));
        }
        
        public override int GetHashCode() {
            // The result is one string of every compared value joined by bars, so the whole XML
            // text is copied into the formatted string each time a hash is taken, along with the
            // other string properties.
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
