/*
 * Defines one configurable profile setting: the texts that describe it, its data type and default,
 * numeric limits, its display order within a GrupoPerfil, and three enum-valued attributes. Each
 * enum has a short property that reads and writes it. Equality and hashing run over the
 * simple-typed properties, and because enum types are not primitive, the enums take part only
 * through their short mirrors.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class PerfilLogico
    {
        public virtual int Id { get; set; }
        public virtual string DescricaoResumida { get; set; }
        public virtual string Descricao { get; set; }
        public virtual string ExplicacaoFinalidade { get; set; }
        public virtual string TipoDado { get; set; }
        public virtual int OrdemDentroGrupo { get; set; }
        public virtual string ValorPadrao { get; set; }
        public virtual string DadosAdicionais { get; set; }
        public virtual GrupoPerfil GrupoPerfil { get; set; }
        public virtual int ValorMinimo { get; set; }
        public virtual int ValorMaximo { get; set; }
        public virtual int LimiteCaracteres { get; set; }
        public virtual int NumeroLinhas { get; set; }
        public virtual TiposConteudoPerfil TipoConteudoPerfil { get; set; }
        /// <summary>
        /// Casting both ways keeps the enum and the short as one stored value. Setting 3 here sets
        /// TipoConteudoPerfil to the member whose value is 3, or to an unnamed value if no member
        /// has it.
        /// </summary>
        public virtual short TipoConteudoPerfilNumerico
        {
            get { return (short)TipoConteudoPerfil; }
            set { TipoConteudoPerfil = (TiposConteudoPerfil)value; }
        }
        public virtual string CodigoApresentacaoTela { get; set; }
        public virtual bool Ativo { get; set; }
        public virtual bool Condicional { get; set; }
        public virtual bool CondicionalApenasGeral { get; set; }
        public virtual TiposFuncionamentoPerfilTerminal VisibilidadePorTipoTerminal { get; set; }
        /// <summary>
        /// The same pairing for VisibilidadePorTipoTerminal; a write through either property is
        /// seen by the other at once.
        /// </summary>
        public virtual short VisibilidadePorTipoTerminalNumerico
        {
            get { return (short)VisibilidadePorTipoTerminal; }
            set { VisibilidadePorTipoTerminal = (TiposFuncionamentoPerfilTerminal)value; }
        }

        public virtual bool SomenteLeitura { get; set; }

        public virtual TipoArquivoImagem TipoArquivoImagem { get; set; }
        /// <summary>
        /// The cast in the setter names the enum type, which has the same name as the property.
        /// </summary>
        public virtual short TipoArquivoImagemNumerico
        {
            get { return (short)TipoArquivoImagem; }
            set { TipoArquivoImagem = (TipoArquivoImagem)value; }
        }
        /// <summary>
        /// Besides the strings and ints, the compared set includes Ativo, Condicional,
        /// CondicionalApenasGeral, SomenteLeitura and the three short mirrors; GrupoPerfil is
        /// skipped.
        /// </summary>
        public override bool Equals(object obj) {
            if(this == obj)
                return true;

            if(obj == null || obj.GetType() != this.GetType())
                return false;

            PropertyInfo[] properties = this.GetType().GetProperties(BindingFlags.Instance | 
  					                                                  BindingFlags.Public);

            var propertiesToCompare = properties.Cast<PropertyInfo>()
                                                .Where(p => p.PropertyType.IsPrimitive || 
                                                               (new Type[] { typeof(String), 
                                                                             typeof(DateTime), 
                                                                             typeof(TimeSpan) 
                                                               }).Contains(p.PropertyType));

            // The first mismatch returns false at once, so two settings that differ only in
            // ValorMinimo, say 0 against 1, are unequal.
            foreach(PropertyInfo prop in propertiesToCompare) {
                object value1 = prop.GetValue(this, null);
                object value2 = prop.GetValue(obj, null);

                if(value1 != null && value2 != null) {
                    if(!value1.Equals(value2))
                        return false;
                }
                else if( value1 == null && value2 != null || 
                        value1 != null && value2 == null) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Twenty properties fill the pattern from "{0}|" to "{19}|". Sorted by name, Ativo takes
        /// {0} and VisibilidadePorTipoTerminalNumerico takes {19}. The short mirrors format as
        /// numbers, so changing an enum changes the hash.
        /// </summary>
        public override int GetHashCode() {
            var propertiesToCompare = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                                .Cast<PropertyInfo>()
                                                .Where(p => p.PropertyType.IsPrimitive || 
                                                             (new Type[] { typeof(String), 
                                                                             typeof(DateTime), 
                                                                             typeof(TimeSpan) 
                                                               }).Contains(p.PropertyType))
                                                .OrderBy(p => p.Name);

            string hashCodePattern = String.Empty;
            object[] propValues = new object[propertiesToCompare.Count()];
            int countProps = 0;

            foreach(var prop in propertiesToCompare)
            {
                hashCodePattern += "{" + countProps + "}|";
                propValues[countProps] = prop.GetValue(this, null);
                countProps++;
            }

            // A null DadosAdicionais and an empty one format the same way, so they share a hash
            // even though Equals treats them as different.
            return String.Format(hashCodePattern, propValues).GetHashCode();
        }
    }
}
