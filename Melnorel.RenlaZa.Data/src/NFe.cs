/*
 * Records an electronic invoice issued from a model-1 invoice: the second constructor copies the
 * access key, number and series from that source and keeps a reference to it. Equality compares
 * only the simple-typed properties, so the referenced NotaFiscal and the nullable authentication
 * time do not affect it.
 */
using System;
using System.Linq;
namespace Melnorel.RenlaZa.Data {
    
    public class NFe : DocumentoFiscal {
        
        public NFe() {
        }
        
        /// <summary>
        /// A null nf throws a NullReferenceException on the first read. Numero is assigned before
        /// NumeroIdentificacaoDocumento, so the identification number copies the already converted
        /// value. DataHoraCPUEncerramento takes the local clock time at construction, not any time
        /// from nf.
        /// </summary>
        public NFe(NFModelo1 nf) {
            this.ChaveAcesso = nf.ChaveAcessoNFe;
            this.DataHoraCPUEncerramento = DateTime.Now;
            this.NotaFiscal = nf;
            // NumeroNf is a string, so it goes through Util.ToInt64 to become the long Numero.
            this.Numero = Util.ToInt64(nf.NumeroNf);
            this.NumeroIdentificacaoDocumento = this.Numero;
            this.Serie = nf.NumeroSerie;
        }
        
        public virtual long Numero {
            get; set;
        }
        
        public virtual string Serie {
            get; set;
        }
        
        public virtual string ProtocoloAutorizacao {
            get; set;
        }
        
        public virtual string ChaveAcesso {
            get; set;
        }
        
        public virtual DateTime? DataHoraAutenticacao {
            get; set;
        }
        
        public virtual NFModelo1 NotaFiscal {
            get; set;
        }

        #region Overrides

        public override bool Equals(object obj) {
            return (this == obj) || (((obj != null) &&
                        (obj.GetType().Equals(GetType()))) &&
                        (from p in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>() where p.PropertyType.IsPrimitive || new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType) select p).All(p => Equals(p.GetValue(this, null), p.GetValue(obj, null))));
        }
        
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
