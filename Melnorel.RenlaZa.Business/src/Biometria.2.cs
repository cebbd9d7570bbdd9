/*
 * Holds fingerprint templates in memory, moves them to and from the database, and drives a
 * fingerprint SDK control that captures and compares them. Each database row carries three
 * template byte arrays; Templates expands one row into three Template entries that share the row's
 * Id and PessoaId, and SaveTemplatesToDatabase folds consecutive entries back into rows of up to
 * three. Biometria checks the library and license files, initializes the SDK and capture, and on
 * each acquired image copies the frame into the static Raw and extracts into the static FTemplate.
 * Verify and Identify then compare FTemplate against the loaded list, so a capture and extraction
 * must come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GrFingerXLib;
using Melnorel.RenlaZa.Data;
using System.IO;
using System.Windows;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data.ComandosIW;
using log4net;

namespace Melnorel.RenlaZa.Business
{
    // Objeto que representa um template individual no sistema
    public class Template
    {
        public Array Tpt;//Esta propriedade é a que armazena o template de biometria (byte[])
        /// <summary>
        /// Count of meaningful bytes in Tpt; loaders set it to the stored array length, and
        /// ExtractTemplate passes it by ref as both buffer capacity and returned length.
        /// </summary>
        public int Size;
        public int Id;
        /// <summary>
        /// Set by ExtractTemplate to the SDK's Extract return value; zero after Clear.
        /// </summary>
        public int Qualidade;
        /// <summary>
        /// Owning person's id, used to filter in Verify and SaveTemplatesToDatabase and returned by
        /// Identify on a match; Clear leaves it unchanged.
        /// </summary>
        public int PessoaId;

        public Template()
        {
            this.Clear();
        }

        /// <summary>
        /// A freshly cleared template has a buffer but Size 0, so it counts as invalid until a load
        /// or extraction fills it.
        /// </summary>
        public bool IsValid()
        {
            return ((Size > 0) && (Tpt != null));
        }

        // Este método faz um load dos templates serializados no banco
        public void LoadTemplateFromDatabase(int pessoa_id, int numero_do_template)
        {
            // A person may have more than one stored row; only the first one returned is loaded.
            var template = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Template>()
                .Add(Restrictions.Eq("Pessoa", pessoa_id))
                .SetMaxResults(1)
                .UniqueResult<Melnorel.RenlaZa.Data.Template>();

            // When no row matches, the object keeps whatever values it already had.
            if (template != null)
            {
                this.Id = template.Id;
                this.PessoaId = template.Pessoa.Id;
                // numero_do_template picks one of the row's three columns; any value other than 1,
                // 2 or 3 sets only Id and PessoaId and leaves Tpt and Size as they were.
                switch (numero_do_template)
                {
                    case 1:
                        this.Tpt = template.Template1;
                        this.Size = template.Template1.Length;
                        break;
                    case 2:
                        this.Tpt = template.Template2;
                        this.Size = template.Template2.Length;
                        break;
                    case 3:
                        this.Tpt = template.Template3;
                        this.Size = template.Template3.Length;
                        break;
                }   
            }
        }

        // Overload para gerenciar a recuperação de templates de digitais
        public void LoadTemplateFromDatabase(int pessoa_id, int id, int numero_do_template)
        {
            // Matches on both the row Id and the person, so an Id belonging to another person
            // yields null and nothing is loaded.
            Melnorel.RenlaZa.Data.Template template = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Template>().Add(NHibernate.Criterion.Restrictions.Eq("Id", id)).Add(NHibernate.Criterion.Restrictions.Eq("Pessoa", pessoa_id)).UniqueResult<Melnorel.RenlaZa.Data.Template>();
            
            if (template != null)
            {
                Id = template.Id;
                PessoaId = template.Pessoa.Id;
                switch (numero_do_template)
                {
                    case 1:
                        Tpt = template.Template1;
                        Size = template.Template1.Length;
                        break;
                    case 2:
                        Tpt = template.Template2;
                        Size = template.Template2.Length;
                        break;
                    case 3:
                        Tpt = template.Template3;
                        Size = template.Template3.Length;
                        break;
                }
            }
        }

        // Limpa as propriedades de template/capturado
        public void Clear()
        {
            // A new 10000-byte buffer, the same capacity ExtractTemplate passes in Size, so
            // extraction has room to write.
            this.Tpt = new byte[10000];
            this.Size = 0;
            this.Id = 0;
            this.Qualidade = 0;
        }
    }

    // Lista de Templates
    public class Templates : List<Template>
    {
        // Este método faz um load dos templates serializados no banco
        public void LoadTemplatesFromDatabase(int pessoa_id)
        {
            var lista = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Template>()
                .Add(Restrictions.Eq("Pessoa", pessoa_id))
                .List<Melnorel.RenlaZa.Data.Template>();

            // Existing entries are dropped first, so the list holds only this query's rows.
            this.Clear();
            Template template;

            foreach (var item in lista)
            {
                // Each row becomes three consecutive entries in column order 1, 2, 3;
                // SaveTemplatesToDatabase relies on this order and the shared Id to rebuild rows.
                // Example: rows with Ids 7 and 9 give six entries with Ids 7, 7, 7, 9, 9, 9.
                for (int i = 1; i <= 3; i++)
                {
                    template = new Template();

                    template.Id = item.Id;
                    template.PessoaId = item.Pessoa.Id;
                    switch (i)
                    {
                        case 1:
                            template.Tpt = item.Template1;
                            template.Size = item.Template1.Length;
                            break;
                        case 2:
                            template.Tpt = item.Template2;
                            template.Size = item.Template2.Length;
                            break;
                        case 3:
                            template.Tpt = item.Template3;
                            template.Size = item.Template3.Length;
                            break;
                    }

                    this.Add(template);
                    template = null;
                }
            }
        }

        // Este método faz um load dos templates serializados no banco
        public void LoadTemplatesFromDatabase()
        {
            // Same expansion as the per-person overload, but over every row of every person; this
            // is the kind of list Identify searches.
            var lista = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Template>()
                .List<Melnorel.RenlaZa.Data.Template>();

            this.Clear();
            Template template;

            foreach (var item in lista)
            {
                for (int i = 1; i <= 3; i++)
                {
                    template = new Template();

                    template.Id = item.Id;
                    template.PessoaId = item.Pessoa.Id;
                    switch (i)
                    {
                        case 1:
                            template.Tpt = item.Template1;
                            template.Size = item.Template1.Length;
                            break;
                        case 2:
                            template.Tpt = item.Template2;
                            template.Size = item.Template2.Length;
                            break;
                        case 3:
                            template.Tpt = item.Template3;
                            template.Size = item.Template3.Length;
                            break;
                    }

                    this.Add(template);
                    template = null;
                }
            }
        }

        // Este método faz um save dos templates para o banco de dados
        public bool SaveTemplatesToDatabase(int pessoa_id)
        {
            try
            {
                var tptPessoa = this.Where(t => t.PessoaId.Equals(pessoa_id));
                IList<Melnorel.RenlaZa.Data.Template> items = new List<Melnorel.RenlaZa.Data.Template>();

                Melnorel.RenlaZa.Data.Template template = null;
                int count = 1;

                template = null;

                foreach (var tpt in tptPessoa)
                {
                    // A row is closed and queued once three columns are filled or the next entry
                    // has a different Id. Example: entries with Ids 7, 7, 7, 9 fill Template1 to
                    // Template3 of row 7, then count 4 closes it and entry 9 starts a new row at
                    // Template1.
                    if (template != null && (count > 3 || template.Id != tpt.Id))
                    {
                        items.Add(template);
                        template = null;
                        count = 1;
                    }

                    if(template == null)
                        template = new Melnorel.RenlaZa.Data.Template();

                    template.Id = tpt.Id;
                    template.Pessoa.Id = tpt.PessoaId;
                    switch (count)
                    {
                        case 1:
                            // The cast needs Tpt to hold a byte array, which both the loaders and
                            // Clear provide.
                            template.Template1 = (byte[])tpt.Tpt;
                            break;
                        case 2:
                            template.Template2 = (byte[])tpt.Tpt;
                            break;
                        case 3:
                            template.Template3 = (byte[])tpt.Tpt;
                            break;
                    }

                    count++;
                }

                // Queues the last row, which the loop never closes on its own.
                if (template != null)
                    items.Add(template);

                // With no entries for this person, nothing is written and false is returned.
                if (items.Count > 0)
                {
                    foreach (var registro in items)
                        Sistema.Sessao.SaveOrUpdate(registro);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and reported as false; rows already passed to
                // SaveOrUpdate before it are not reverted here.
                Sistema.RegistrarEvento(Data.TipoRegistroEvento.Erro, "Erro ao tentar gravar templates no banco de dados. " + Util.GetExceptionDetails(e, false));
                return false;
            }
        }
    }

    // Classe principal de uso do componente biométrico
    public class Biometria
    {
        // código de erros
        public const int ERROR_INVALID_TEMPLATE = -2;

        /// <summary>
        /// Static, so every Biometria instance reads the frame stored by the last ImageAcquired
        /// event.
        /// </summary>
        private static RawImage Raw; // objeto auxiliar para extração de template
        public GrFingerXCtrl GrFinger; // objeto do componente de biometria
        /// <summary>
        /// Static, so every instance extracts into and compares from this same template.
        /// </summary>
        private static Template FTemplate; // operador único da aplicação
        private static Templates FTemplates; // lista de templates disponíveis
        public stdole.IPictureDisp Imagem; // Imagem capturada pelo componente de biometria

        public string DirLicenca
        {
            get;
            set;
        }

        public string LibPath
        {
            get;
            set;
        }

        public Templates Templates
        {
            get
            {
                return FTemplates;
            }
            set
            {
                FTemplates = value;
            }
        }

        public bool ServicoPontoInstalado
        {
            get;
            set;
        }
        
        public Template Template
        {
            get
            {
                return FTemplate;
            }
        }

        // Este método inicializa o componente de biometria
        public int Inicializa()
        {
            // File checks run before the SDK is touched; a nonzero result is returned unchanged.
            GRConstants error = this.VerifiecaArquivos();
            if (error != 0)
            {
                return (int)error; // erro de verificação de arquivos do componente biométrico GR
            }
            // The license folder is set before Initialize, which runs with it in place.
            this.GrFinger.SetLicenseFolder(this.DirLicenca);
            // inicializa o contexto de biometria
            error = (GRConstants)this.GrFinger.Initialize();
            // Negative codes are errors; a zero or positive result goes on to capture
            // initialization, whose result is returned directly.
            if (error < GRConstants.GR_OK)
            {
                return (int)error;
            }
            // inicializa o objeto de captura
            return this.GrFinger.CapInitialize();
        }

        // Este método finaliza o contexto de biometria
        public void finaliza()
        {
                this.GrFinger.Finalize();
                this.GrFinger.CapFinalize();
        }

        // Este método extrai o template de bio da imagem lida
        public int ExtractTemplate()
        {
            // Size goes in as the buffer capacity, 10000 bytes as allocated by Clear, and comes
            // back as the length actually extracted.
            FTemplate.Size = 10 * 1000;
            int error = this.GrFinger.Extract(ref Raw.Img, Raw.Width, Raw.Height, Raw.Res, ref FTemplate.Tpt, ref FTemplate.Size, 0);
            
            // A negative result zeroes Size so IsValid rejects the template; Qualidade is then
            // overwritten with the raw result, so it holds the negative code.
            if (error < 0)
            {
                FTemplate.Size = 0;
                FTemplate.Qualidade = 0;
            }
            
            // A non-negative result is kept as the template's quality.
            FTemplate.Qualidade = error;
            return error;
        }

        // Este método verifica uma digital na lista de templates
        public int Verify(int id, ref int score)
        {
            if (!FTemplate.IsValid())
            {
                return ERROR_INVALID_TEMPLATE; // codigo de erro
            }

            int error;

            // Only entries for this person are tried, in list order; invalid ones are skipped and
            // the first positive result is returned. Each comparison overwrites score, so on a
            // return of 0 it holds the last attempt's value.
            foreach (var item in this.Templates.Where(t => t.PessoaId.Equals(id)))
            {
                error = 0;
                if(!item.IsValid())
                {
                    error = ERROR_INVALID_TEMPLATE;
                    continue;
                }

                error = this.GrFinger.Verify(ref FTemplate.Tpt, ref item.Tpt, ref score, 0);

                if (error > 0)
                {
                    return error;
                }
            }
            // 0 means no entry for the person matched, including when the person has none loaded.
            return 0;
        }

        // Este método identifica uma digital na lista de templates
        public int Identify(ref int score)
        {
            if (!FTemplate.IsValid())
            {
                return ERROR_INVALID_TEMPLATE;
            }

            GRConstants error;
            // IdentifyPrepare loads the captured template as the query once; each Identify call
            // then compares one stored entry against it.
            error = (GRConstants)this.GrFinger.IdentifyPrepare(ref FTemplate.Tpt, 0);
            if (error < GRConstants.GR_OK)
            {
                return (int)error;
            }
            // Searches every loaded entry regardless of person and returns the PessoaId of the
            // first match, so a positive return is a person id rather than a status code.
            foreach (var item in FTemplates)
            {
                error = (GRConstants)this.GrFinger.Identify(ref item.Tpt, ref score, 0);
                if (error == GRConstants.GR_MATCH)
                {
                    return item.PessoaId;
                }
            }
            // Here error holds the last comparison's result, or the IdentifyPrepare result when
            // the list is empty; a negative value is returned as is, otherwise 0 means no match.
            if (error < GRConstants.GR_OK)
            {
                return (int)error;
            }
            return 0;// código de erro
        }	

        // Este método verifica se os arquivos necessários ao componente de biometria estão presentes
        public GRConstants VerifiecaArquivos()
        {
            // Checks stop at the first missing item, which is logged as a warning and mapped to an
            // SDK error code.
            if (!File.Exists(LibPath))
            {
                Sistema.RegistrarEvento(TipoRegistroEvento.Aviso , "Arquivo: " + LibPath + " não pode ser encontrado");
                return GRConstants.GR_ERROR_NOT_INITIALIZED;
            }
            if (!Directory.Exists(this.DirLicenca))
            {
                Sistema.RegistrarEvento(TipoRegistroEvento.Aviso, "O Diretório: " + Path.Combine(DirLicenca, @"\") + " não pode ser encontrado");
                return GRConstants.GR_ERROR_FAIL_LICENSE_READ;
            }
            if (!File.Exists(Path.Combine(DirLicenca, @"\") + "GrFingerLicenseAgreement.txt"))
            {
                Sistema.RegistrarEvento(TipoRegistroEvento.Aviso, "O Arquivo: " + Path.Combine(DirLicenca, @"\") + "GrFingerLicenseAgreement.txt não pode ser encontrado");
                return GRConstants.GR_ERROR_FAIL_LICENSE_READ;
            }
            return GRConstants.GR_OK;
        }

        // Este método inicia a captura quando o leitor é conectado
        private void GrFinger_SensorPlug(string idSensor)
        {
            // Capture is started per sensor, using the id the SDK reports for the plugged device.
            this.GrFinger.CapStartCapture(idSensor);
        }

        // Este método encerra a captura quando o leitor é desconectado
        private void GrFinger_SensorUnplug(string idSensor)
        {
            this.GrFinger.CapStopCapture(idSensor);
        }

        // evento que é retornado a aplicação quando uma imagem é adquirida pelo componente
        private void GrFinger_ImageAcquired(string idSensor, int width, int height, ref object rawImage, int res)
        {
            // The frame is kept in the shared Raw so extraction and picture conversion read the
            // same image.
            Raw.Img = rawImage;
            Raw.Width = width;
            Raw.Height = height;
            Raw.Res = res;
            ExtractTemplate();
            // A picture is produced only when Imagem is not null.
            if (this.Imagem != null)
            {
                // gera imagem para ser usada no programa
                GrFinger.CapRawImageToHandle(ref Raw.Img, Raw.Width, Raw.Height, Raw.Res, ref this.Imagem);
            }
        }
    }
}
