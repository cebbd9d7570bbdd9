using System;
using Iesi.Collections.Generic;
using WBData = Melnorel.RenlaZa.Data.Enum;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Card payment manager. Reflective equality includes IdGerenciadorUtilizado and
    /// NomeApresentacao but not GerenciadorTEFDiscadoCorrespondente, which is an object reference.
    /// </summary>
    public class GerenciadorTEF
    {
        #region Propriedades
        public virtual int Id { get; set; }

        public virtual string Descricao { get; set; }

        public virtual string Bandeira { get; set; }

        public virtual string PastaRequisicao { get; set; }

        public virtual string PastaResposta { get; set; }

        public virtual string Executavel { get; set; }

        public virtual WBData.TiposComunicacaoTEF TipoComunicacaoTEF { get; set; }
        /// <summary>
        /// Int16 mirror of TipoComunicacaoTEF for persistence; casting does not check that the
        /// value names an enum member.
        /// </summary>
        public virtual Int16 TipoComunicacaoTEFNumerico
        {
            get { return (Int16)TipoComunicacaoTEF; }
            set { TipoComunicacaoTEF = (WBData.TiposComunicacaoTEF)value; }
        }

        /// <summary>
        /// Propriedade temporária que vai armazenar o ID do Gerenciador utilizado na transação atual.
        /// </summary>
        public virtual int IdGerenciadorUtilizado { get; set; }

        /// <summary>
        /// Nome do gerenciador usado na apresentação da tela.
        /// </summary>
        public virtual string NomeApresentacao { get; set; }

        /// <summary>
        /// Retornar o nome exibido no combo da tela.
        /// </summary>
        public virtual string NomeTela
        {
            get
            {
                // A name configured for this Id in the cache wins; with no cache or no entry for
                // the Id, NomeApresentacao is shown.
                if (CacheDados.NomesConfiguradosGerenciadoresTEF != null && 
                    CacheDados.NomesConfiguradosGerenciadoresTEF.ContainsKey(this.Id))
                    return CacheDados.NomesConfiguradosGerenciadoresTEF[this.Id];
                else
                    return NomeApresentacao;
            }
        }

        /// <summary>
        /// Informa qual o gerenciador discado correspondente.
        /// </summary>
        public virtual GerenciadorTEFDiscado GerenciadorTEFDiscadoCorrespondente { get; set; }
        #endregion

        #region Equals e HashCode

        /// <summary>
        /// Sobrescrita do Método <see cref="Equals(object)"/> para comparar pelas propriedades
        /// de tipos primitivos, string, DateTime e TimeSpan, 
        /// ignorando as propriedades que se referenciam a objetos.
        /// </summary>
        /// <param name="obj">Objeto que será comparado.</param>
        /// <returns>Indicador se possui todas as propriedades com o mesmo valor.</returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            // NomeTela is compared too, so the same manager can compare differently once the
            // cached names change.
            foreach (var pri in this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object valueLeft = pri.GetValue(this, null);
                object valueRigth = pri.GetValue(obj, null);

                if (valueLeft != null && valueRigth != null)
                {
                    if (valueLeft.Equals(valueRigth))
                        continue;
                    else
                        return false;
                }
                else if (valueLeft == null && valueRigth != null || valueLeft != null && valueRigth == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Sobrescrita do Método <see cref="GetHashCode()"/> para gerar um hash (formatado a partir de todas as propriedades com tipos normais) 
        /// que identifique unicamente cada instância da classe.
        /// </summary>
        /// <returns>Int32 que indica o hash.</returns>
        public override int GetHashCode()
        {
            // Because NomeTela enters the hash, changing cached names while an instance sits in a
            // hashed collection can leave it unfindable.
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string formatString = string.Empty;
            object[] formatValues = new object[props.Count()];
            int i = 0;

            foreach (var propertyInfo in props)
            {
                formatString += "{" + i + "}|";
                formatValues[i] = propertyInfo.GetValue(this, null);
                i++;
            }

            return string.Format(formatString, formatValues).GetHashCode();
        }
        #endregion
    }
}
