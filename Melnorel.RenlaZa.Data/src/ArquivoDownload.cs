/*
 * Describes a downloadable file by category, version, name, ADM id and binary content, and
 * compares records by value using reflection. The version is kept as text in VersaoString and
 * exposed as System.Version through Versao, which parses the text on every read. Categoria holds
 * the state, and CategoriaNumerico is its short cast view.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ArquivoDownload
    {
        #region Construtores

        public ArquivoDownload() { }

        /// <summary>
        /// Assigns VersaoString directly without parsing it, so a malformed version string is
        /// accepted here and fails only when Versao is read.
        /// </summary>
        public ArquivoDownload(int id, Melnorel.RenlaZa.Data.Enum.CategoriaArquivoDownload categoriaArquivoDownload,
            string versao, string nome, int idArquivoADM) : this()
        {
            Id = id;
            Categoria = categoriaArquivoDownload;
            VersaoString = versao;
            Nome = nome;
            IdArquivoADM = idArquivoADM;
        }

        #endregion

        #region Propriedades

        /// <summary>
        /// Id do registro na tabela de ArquivosDownload
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Tipo/categoria do arquivo
        /// </summary>
        public virtual Melnorel.RenlaZa.Data.Enum.CategoriaArquivoDownload Categoria { get; set; }
        public virtual short CategoriaNumerico
        {
            get { return (short)Categoria; }
            set { Categoria = (Melnorel.RenlaZa.Data.Enum.CategoriaArquivoDownload)value; }
        }

        /// <summary>
        /// Versão do arquivo
        /// </summary>
        public virtual string VersaoString { get; set; }

        /// <summary>
        /// Nome do arquivo
        /// </summary>
        public virtual string Nome { get; set; }

        /// <summary>
        /// Id do registro na tabela de arquivos do ADM
        /// </summary>
        public virtual int IdArquivoADM { get; set; }

        /// <summary>
        /// Binário do arquivo
        /// </summary>
        public virtual byte[] Arquivo { get; set; }

        /// <summary>
        /// Versão do arquivo (convertido para a tipagem Version)
        /// </summary>
        public virtual System.Version Versao
        {
            get
            {
                // Null, empty or blank text yields new Version(), which is 0.0. Any other text
                // goes to new Version, which throws on text it cannot parse, such as "1" or "abc".
                return Util.IsNullOrTrimEmpty(VersaoString) ? new Version() : new Version(VersaoString);
            }
            set
            {
                if (value != null) VersaoString = new Version(value.Major, value.Minor, Math.Max(value.Build, 0), Math.Max(value.Revision, 0)).ToString(4);
                else VersaoString = string.Empty;
            }
        }

        #endregion

        #region Métodos

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            // Only Id, CategoriaNumerico, VersaoString, Nome and IdArquivoADM take part. The
            // Arquivo bytes, Categoria and Versao are not primitive, string or date types and are
            // skipped, so two records with different file bytes can still be equal.
            foreach (var property in properties.Cast<PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive
                || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan), }.Contains(p.PropertyType)))
            {
                var value = property.GetValue(this, null);
                var outro = property.GetValue(obj, null);
                if (value != null && outro != null)
                {
                    if (!value.Equals(outro))
                        return false;
                }
                else if ((value == null && outro != null) || (value != null && outro == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // The hash text is built from those same five values, ordered by property name.
            var properties = from p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan), }.Contains(p.PropertyType)
                             orderby p.Name
                             select p;

            var format = string.Empty;
            var list = new object[properties.Count()];
            var index = 0;
            foreach (var property in properties)
            {
                format += $"{{{index}}}|";
                list[index] = property.GetValue(this, null);
                index++;
            }

            return string.Format(format, list).GetHashCode();
        }

        #endregion
    }
}
