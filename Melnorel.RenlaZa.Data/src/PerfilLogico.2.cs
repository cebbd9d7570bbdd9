/*
 * Holds a profile setting's attributes and gives the type value equality. The properties of type
 * TiposConteudoPerfil, TiposFuncionamentoPerfilTerminal and TipoArquivoImagem each have a short
 * mirror with no storage of its own: the getter casts the stored value to short, and the setter
 * casts back and assigns it. Equals and GetHashCode pick by reflection the public properties typed
 * primitive, string, DateTime or TimeSpan. This skips GrupoPerfil and those three typed
 * properties, but their values still count through the short mirrors.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;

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
        /// Reading and writing both go through TipoConteudoPerfil, so setting 3 here makes
        /// TipoConteudoPerfil read back as (TiposConteudoPerfil)3.
        /// </summary>
        public virtual short TipoConteudoPerfilNumerico { get => (short)TipoConteudoPerfil; set => TipoConteudoPerfil = (TiposConteudoPerfil)value; }
        public virtual string CodigoApresentacaoTela { get; set; }
        public virtual bool Ativo { get; set; }
        public virtual bool Condicional { get; set; }
        public virtual bool CondicionalApenasGeral { get; set; }
        public virtual TiposFuncionamentoPerfilTerminal VisibilidadePorTipoTerminal { get; set; }
        public virtual short VisibilidadePorTipoTerminalNumerico { get => (short)VisibilidadePorTipoTerminal; set => VisibilidadePorTipoTerminal = (TiposFuncionamentoPerfilTerminal)value; }
        public virtual bool SomenteLeitura { get; set; }
        public virtual TipoArquivoImagem TipoArquivoImagem { get; set; }
        public virtual short TipoArquivoImagemNumerico { get => (short)TipoArquivoImagem; set => TipoArquivoImagem = (TipoArquivoImagem)value; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj is null)
                return false;

            if (obj.GetType() != GetType())
                return false;

            // This keeps Id, the int and bool properties, the strings and the three short mirrors.
            // The selection is rebuilt on every call.
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
               .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
               new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in properties)
            {
                var value1 = property.GetValue(this, null);
                var value2 = property.GetValue(obj, null);

                if (value1 != null && value2 != null)
                {
                    // Two empty strings are equal here, but an empty string and a null are not,
                    // because the null check below decides that case.
                    if (!value1.Equals(value2))
                        return false;
                    else
                        continue;
                }

                if (value1 == null && value2 != null || value1 != null && value2 == null)
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Ordering by Name fixes each value's slot, so the same values always build the same
            // string, whatever order GetProperties returns.
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string strHash = String.Empty;
            // Count() runs the query once and the foreach runs it again. Both runs apply the same
            // filter and order, so the array size matches the slots written.
            var oPropValue = new object[properties.Count()];
            var i = 0;
            foreach (var oProp in properties)
            {
                strHash += "{" + i.ToString() + "}|";
                oPropValue[i] = oProp.GetValue(this);
                i++;
            }

            // A null string formats as empty, so ValorPadrao=null and ValorPadrao="" hash alike
            // even though Equals tells them apart. That only adds a collision.
            return String.Format(strHash, oPropValue).GetHashCode();
        }
    }
}
