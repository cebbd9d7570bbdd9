using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using NHibernate;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
	/// <summary>
    /// Class ManutencaoBico - Classe de entidade da manutenção do bico
	/// </summary>
    public class ManutencaoBico
    {
        #region Get/Set
        /// <summary>
        /// Método - Obtém ou define o id da manutenção do bico
        /// </summary>
        public virtual int Id { get; set; }
        /// <summary>
        /// Método - Obtém ou define o objeto do bico
        /// </summary>
        public virtual Bico Bico { get; set; }
        /// <summary>
        /// Método - Obtém ou define a data e hora do registro da manutenção do bico
        /// </summary>
        public virtual DateTime DataHora { get; set; }
        /// <summary>
        /// Método - Obtém ou define o número sequencial da intervenção
        /// </summary>
        public virtual int NumeroIntervencao { get; set; }
        /// <summary>
        /// Método - Obtém ou define o motivo da intervenção
        /// </summary>
        public virtual string Motivo { get; set; }
        /// <summary>
        /// Método - Obtém ou define o cnpj da empresa responsável pela intervenção técnica
        /// </summary>
        public virtual string CNPJ_Empresa { get; set; }
        /// <summary>
        /// Método - Obtém ou define o número do CPF do técnico responsável pela intervenção
        /// </summary>
        public virtual string CPF_Tecnico { get; set; }
        /// <summary>
        /// Método - Obtém ou define o nome do técnico responsável pela intervenção
        /// </summary>
        public virtual string NomeTecnico { get; set; }
        /// <summary>
        /// Método - Obtém ou define o número do lacre removido
        /// </summary>
        public virtual string NumeroLacreRemovido { get; set; }
        /// <summary>
        /// Método - Obtém ou define o número do lacre aplicado
        /// </summary>
        public virtual string NumeroLacreAplicado { get; set; }
        /// <summary>
        /// Método - Obtém ou define o valor do encerrante antes da intervenção
        /// </summary>
        public virtual double EncerranteAnterior { get; set; }
        /// <summary>
        /// Método - Obtém ou define o valor do encerrante após a intervenção
        /// </summary>
        public virtual double EncerrantePosterior { get; set; }
        /// <summary>
        /// Método - Obtém ou define o data do movimento em que a manutenção do bico foi registrada
        /// </summary>
        public virtual DateTime DataMovimento { get; set; }
        /// <summary>
        /// Método - Obtém ou define o turno de trabalho em que a manutenção do bico foi registrada
        /// </summary>
        public virtual short Turno { get; set; }
        /// <summary>
        /// Método - Obtém ou define o número do PDV em que a manutenção do bico foi registrada
        /// </summary>
        public virtual short NumeroPDV { get; set; }
        /// <summary>
        /// Property - Gets or sets the Tipo de Registro relacionado a edição dos dados da Manutenção do Bico
        /// </summary>
        public virtual TiposRegistroManutencaoBico TipoRegistroManutencaoBico { get; set; }
        /// <summary>
        /// Propriedade - Obtém ou define o número do tipo Tipo de Registro para a Manutenção do Bico representado em valor numérico
        /// </summary>
        public virtual short TipoRegistroManutencaoBicoNumerico
        {
            // This exposes the enum as its numeric value, converting through short in both
            // directions.
            get { return (short)TipoRegistroManutencaoBico; }
            // Any short is accepted, even one that matches no TiposRegistroManutencaoBico member;
            // no range check is made.
            set { TipoRegistroManutencaoBico = (TiposRegistroManutencaoBico)value; }
        }
        /// <summary>
        /// Método - Obtém ou define a Justificativa/Ocorrência da manutenção
        /// </summary>
        public virtual string JustificativaOcorrencia { get; set; }
        /// <summary>
        /// Método - Obtém ou define as MedidasAdotadas da manutenção
        /// </summary>
        public virtual string MedidasAdotadas { get; set; }
        /// <summary>
        /// Método - Obtém ou define a DataHoraUltimaAlteracao da Manutenção do Bico
        /// </summary>
        public virtual DateTime DataHoraUltimaAlteracao { get; set; }

        /// <summary>
        /// Property - Hash code formado pelo Total Final do Encerrante, Número da Intervenção, Data da Manutenção e N. Série PAF-ECF
        /// </summary>
        public virtual int HashCodePAFECF { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Método - Sobrescreve o método de comparação de igualdade entre objetos
        /// </summary>
        ///
        /// <param name="obj">Sobrecarga do objeto entidade</param>
        ///
        /// <returns>bool</returns>        
        public override bool Equals(object obj)
        {
            // Equality is by value over simple properties. A same-instance check comes first.
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Both objects must have the exact same runtime type.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            // Bico and TipoRegistroManutencaoBico are excluded by the filter because an enum is
            // not primitive. TipoRegistroManutencaoBicoNumerico, the doubles, dates, strings,
            // HashCodePAFECF and DataHoraUltimaAlteracao all take part.
            foreach (PropertyInfo pi in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))))
            {
                object value1 = pi.GetValue(this, null);
                object value2 = pi.GetValue(obj, null);

                if (value1 != null && value2 != null)
                {
                    // The double encerrante values are compared exactly, so values differing only
                    // by rounding are unequal.
                    if (value1.Equals(value2))
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if ((value1 == null && value2 != null) || (value1 != null && value2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Método - Sobrescreve o método de obtenção do código hash para o objeto entidade
        /// </summary>
        ///
        /// <returns>int</returns>  
        public override int GetHashCode()
        {
            // The hash covers the same properties as Equals, ordered by name.
            // DataHoraUltimaAlteracao is included, so every edit changes the hash.
            IEnumerable<PropertyInfo> orderedProperties =
                GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                        .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                        .OrderBy(p => p.Name);

            string formatedString = string.Empty;
            object[] args = new object[orderedProperties.Count()];

            int i = 0;

            foreach (PropertyInfo pi in orderedProperties)
            {
                // For example, three properties give the format "{0}|{1}|{2}|". Values are
                // formatted with the current culture, so DateTime and double text varies by
                // locale.
                formatedString += "{" + i.ToString() + "}|";
                args[i] = pi.GetValue(this, null);
                i++;
            }

            // Instances must not be modified while they are keys in a hashed set or dictionary.
            return String.Format(formatedString, args).GetHashCode();
        }
        #endregion
    }
}
