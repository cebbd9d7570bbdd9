/*
 * Loads and saves fingerprint templates: each stored row holds three template columns, and
 * Template carries one of them as a byte buffer with its length, row id and owner id. Templates is
 * a list that flattens every row into three consecutive entries (column 1, 2, 3) read through the
 * shared session in Sistema.Sessao. SaveTemplatesToDatabase walks that list back into rows for one
 * owner and maps each entry to a column by its position. Entries of one row must therefore stay
 * adjacent and in column order between loading and saving.
 */
using Melnorel.RenlaZa.Data;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Melnorel.RenlaZa.DAO;

namespace Melnorel.RenlaZa.Business
{
    public class Template
    {
        /// <summary>
        /// Template bytes, typed as Array because Biometria passes this field by ref to the reader
        /// library's Extract, Verify and Identify calls.
        /// </summary>
        public Array Tpt;
        /// <summary>
        /// Count of meaningful bytes in Tpt; the loaders set it to the column's array length, and
        /// IsValid requires it to be above zero.
        /// </summary>
        public int Size;
        public int Id;
        /// <summary>
        /// Biometria stores the Extract return value here.
        /// </summary>
        public int Qualidade;
        /// <summary>
        /// Owner id: Verify and SaveTemplatesToDatabase filter on it, and Identify returns it on a
        /// match.
        /// </summary>
        public int PessoaId;

        public Template()
        {
            // Starts every instance with a fresh buffer and Size 0, so a new Template is not valid
            // until something sets Size.
            Clear();
        }

        /// <summary>
        /// A freshly constructed or cleared instance returns false, because Size is 0 even though
        /// Tpt is allocated.
        /// </summary>
        public bool IsValid()
        {
            return (Size > 0) && (Tpt != null);
        }

        /// <summary>
        /// Finds the person's first row and copies one column, chosen by numero_do_template 1 to
        /// 3; a person with more than one row gets the first one returned. If there is no row, nothing
        /// changes. Any other number copies Id and PessoaId but keeps the previous Tpt and Size.
        /// </summary>
        public void LoadTemplateFromDatabase(int pessoa_id, int numero_do_template)
        {
            var Template = Sistema.Sessao.CreateCriteria<Data.Template>().Add(Restrictions.Eq("Pessoa", pessoa_id)).SetMaxResults(1).UniqueResult<Data.Template>();
          
            if (Template != null)
            {
                Id = Template.Id;
                PessoaId = Template.Pessoa.Id;
                switch (numero_do_template)
                {
                    case 1:
                        // Tpt now refers to the column array itself, and Size is its length, so a
                        // 600-byte column gives Size 600.
                        Tpt = Template.Template1;
                        Size = Template.Template1.Length;
                        break;
                    case 2:
                        Tpt = Template.Template2;
                        Size = Template.Template2.Length;
                        break;
                    case 3:
                        Tpt = Template.Template3;
                        Size = Template.Template3.Length;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Same as the overload above, but the row is also narrowed by its Id. No row means the
        /// fields keep their previous values.
        /// </summary>
        public void LoadTemplateFromDatabase(int pessoa_id, int id, int numero_do_template)
        {
            var Template = Sistema.Sessao.CreateCriteria<Data.Template>().Add(Restrictions.Eq("Id", id)).Add(Restrictions.Eq("Pessoa", pessoa_id)).UniqueResult<Data.Template>();

            if (Template != null)
            {
                Id = Template.Id;
                PessoaId = Template.Pessoa.Id;
                switch (numero_do_template)
                {
                    case 1:
                        Tpt = Template.Template1;
                        Size = Template.Template1.Length;
                        break;
                    case 2:
                        Tpt = Template.Template2;
                        Size = Template.Template2.Length;
                        break;
                    case 3:
                        Tpt = Template.Template3;
                        Size = Template.Template3.Length;
                        break;
                    default:
                        break;
                }
            }
        }

        public void Clear()
        {
            // The new buffer's length equals the capacity that ExtractTemplate passes in Size.
            Tpt = new byte[10000];
            Size = 0;
            // PessoaId is left as it was.
            Id = 0;
            Qualidade = 0;
        }
    }

    public class Templates : List<Template>
    { 
        /// <summary>
        /// Empties the list first, then adds three entries per row of the person, so two rows give
        /// six entries.
        /// </summary>
        public void LoadTemplatesFromDatabase(int pessoa_id)
        {
            var Templates = Sistema.Sessao.CreateCriteria<Data.Template>().Add(Restrictions.Eq("Pessoa", pessoa_id)).List<Data.Template>();
            Clear();
            Template lTemplate;
            foreach (var tpt in Templates)
            {

                // i picks the column. The 1, 2, 3 order per row is what SaveTemplatesToDatabase
                // relies on to put each entry back in its column.
                for (int i = 1; i <= 3; i++)
                {
                    lTemplate = new Template();
                    lTemplate.Id = tpt.Id;
                    lTemplate.PessoaId = tpt.Pessoa.Id;
                    switch (i)
                    {
                        case 1:
                            lTemplate.Tpt = tpt.Template1;
                            lTemplate.Size = tpt.Template1.Length;
                            break;
                        case 2:
                            lTemplate.Tpt = tpt.Template2;
                            lTemplate.Size = tpt.Template2.Length;
                            break;
                        case 3:
                            lTemplate.Tpt = tpt.Template3;
                            lTemplate.Size = tpt.Template3.Length;
                            break;
                        default:
                            break;
                    }
                    this.Add(lTemplate);
                    lTemplate = null;
                }
            }
        }

        /// <summary>
        /// Same flattening over every row in the table; Identify in Biometria scans this full list.
        /// </summary>
        public void LoadTemplatesFromDatabase()
        {
            var Templates = Sistema.Sessao.CreateCriteria<Data.Template>().List<Data.Template>();
            Clear();
            Template lTemplate;
            foreach (var tpt in Templates)
            {

                for (int i = 1; i <= 3; i++)
                {
                    lTemplate = new Template();
                    lTemplate.Id = tpt.Id;
                    lTemplate.PessoaId = tpt.Pessoa.Id;
                    switch (i)
                    {
                        case 1:
                            lTemplate.Tpt = tpt.Template1;
                            lTemplate.Size = tpt.Template1.Length;
                            break;
                        case 2:
                            lTemplate.Tpt = tpt.Template2;
                            lTemplate.Size = tpt.Template2.Length;
                            break;
                        case 3:
                            lTemplate.Tpt = tpt.Template3;
                            lTemplate.Size = tpt.Template3.Length;
                            break;
                        default:
                            break;
                    }
                    this.Add(lTemplate);
                    lTemplate = null;
                }
            }
        }

        /// <summary>
        /// Rebuilds rows from the entries owned by pessoa_id and hands them to the session. It
        /// returns true only when at least one row was queued. It returns false when none was, or
        /// when an exception was logged.
        /// </summary>
        public bool SaveTemplatesToDatabase(int pessoa_id)
        {
            var Lista = new List<Data.Template>();
            
            // j is the column (1 to 3) that the next entry fills.
            var j = 1;

            Data.Template Template = null;

            try
            {
                foreach (var tpt in this.Where(t => t.PessoaId.Equals(pessoa_id)))
                {
                    // An Id change between consecutive entries starts a new row, so entries of one
                    // row must be adjacent in the list.
                    if ((Template != null) && ((j > 3) || (Template.Id != tpt.Id)))
                    {
                        Lista.Add(Template);
                        Template = null;
                        j = 1;
                    }
                    if (Template == null) Template = new Data.Template();
                    Template.Id = tpt.Id;
                    Template.Pessoa.Id = tpt.PessoaId;

                    switch (j)
                    {
                        case 1:
                            // The cast requires Tpt to hold a byte array. Anything else throws
                            // InvalidCastException, which the catch logs before returning false.
                            Template.Template1 = (byte[])tpt.Tpt;
                            break;
                        case 2:
                            Template.Template2 = (byte[])tpt.Tpt;
                            break;
                        case 3:
                            Template.Template3 = (byte[])tpt.Tpt;
                            break;
                        default:
                            break;
                    }
                    j++;
                }

                if (Template != null) Lista.Add(Template);

                if (Lista.Count > 0)
                {
                    foreach (var registro in Lista)
                        Sistema.Sessao.SaveOrUpdate(registro);
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                // Any failure, including a bad cast or a session error, is logged as an error and
                // reported as false.
                Sistema.RegistrarEvento(TipoRegistroEvento.Erro, "Erro ao tentar gravar templates no banco de dados. " + Util.GetExceptionDetails(e, false));
                return false;
            }
        }
    }
}
