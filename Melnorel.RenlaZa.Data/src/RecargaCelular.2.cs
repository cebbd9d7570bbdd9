/*
 * Record of a mobile top-up tied to a Receita: DDD and number, amount, mode, status, host
 * identifiers and PIN details. Modalidade and Situacao are enums mirrored by short properties.
 * Equals and GetHashCode use reflection over the primitive, string, DateTime and TimeSpan
 * properties, so the enums take part only through those mirrors.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class RecargaCelular
    {
        public virtual int Id { get; set; }
        public virtual Receita Receita { get; set; }
        public virtual int DDD { get; set; }
        public virtual int Telefone { get; set; }       
        public virtual string NSU { get; set; }      
        public virtual ModalidadesRecargaCelular Modalidade { get; set; }
        /// <summary>
        /// Exposes Modalidade as a short; the setter casts straight to the enum, so a number with
        /// no matching member is kept as it is.
        /// </summary>
        public virtual short ModalidadeNumerica
        {
            get { return (Int16)this.Modalidade; }
            set { this.Modalidade = (ModalidadesRecargaCelular)value; }
        }
        public virtual double Valor { get; set; }
        public virtual long IdentificadorCFWin { get; set; } 
        public virtual long IdentificadorHost { get; set; }
        public virtual string MensagemPromocional { get; set; }
        
        //Caso seja uma recarga por PIN, retorna em MensagemPromocional, 3 propriedades
        //que contém Pin, Serie e Lote.
        public virtual string Pin { get; set; }
        public virtual string Lote { get; set; }
        public virtual string Serie { get; set; }

        public virtual DateTime DataHoraHost { get; set; }
        public virtual OperadoraTelefonia Operadora { get; set; }
        public virtual ProdutoRecargaTelefone Produto { get; set; }
        public virtual SituacoesRecargaTelefone Situacao { get; set; }
        /// <summary>
        /// Same mirror for Situacao, which Equals and GetHashCode would otherwise skip because
        /// enums are not primitive types.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get { return (Int16)this.Situacao; }
            set { this.Situacao = (SituacoesRecargaTelefone)value; }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) { return true; }
            if (obj == null || obj.GetType() != GetType()) { return false; }

            // Compared here are Id, DDD, Telefone, NSU, the two mirrors, Valor, both identifiers,
            // MensagemPromocional, Pin, Lote, Serie and DataHoraHost. The Receita, Operadora and
            // Produto references are not.
            foreach (var propertyInfo in GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valueOfThisObject = propertyInfo.GetValue(this, null);
                var valueToCompareTo = propertyInfo.GetValue(obj, null);

                if (valueOfThisObject != null && valueToCompareTo != null)
                {
                    if (valueOfThisObject.Equals(valueToCompareTo)) { continue; }
                    return false;
                }

                if ((valueOfThisObject == null && valueToCompareTo != null) || (valueOfThisObject != null && valueToCompareTo == null))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Sorting by name fixes the slot order, so two equal recargas render the same
            // pipe-joined text; a null Pin, Lote or Serie leaves an empty slot between pipes.
            var properties = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            var stringFormatCode = string.Empty;
            var values = new object[properties.Count()];
            var i = 0;

            foreach (var pi in properties)
            {
                stringFormatCode += "{" + i + "}|";
                values[i] = pi.GetValue(this, null);
                i++;
            }

            return string.Format(stringFormatCode, values).GetHashCode();
        }
    }
}
