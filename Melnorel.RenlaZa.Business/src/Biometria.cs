/*
 * Drives a GrFingerX fingerprint reader. Inicializa checks the library and licence files, points
 * the control at the licence folder, then starts the library and capture. An acquired image is
 * stored in Raw, turned into a template in FTemplate and optionally drawn into Imagem. Verify
 * compares that template with one person's Templates entries, and Identify scans all entries for
 * the owner. Raw, FTemplate and FTemplates are static, so every instance shares the last capture
 * and the loaded list.
 */
using Melnorel.RenlaZa.Data;
using GrFingerXLib;
using System;
using System.Linq;
using NHibernate.Linq;
using System.IO;
using Melnorel.RenlaZa.DAO;

namespace Melnorel.RenlaZa.Business
{
    public class Biometria
    {
        /// <summary>
        /// These negative codes come back through the same int results as the library's own
        /// negative errors. VerifiecaArquivos also returns this value when LibPath is missing.
        /// </summary>
        public const int ERROR_INVALID_TEMPLATE = -2;
        private const int ERROR_LICENSE_FILE_NOT_FOUND = -3;

        private static RawImage Raw;
        private static Template FTemplate;
        private static Templates FTemplates;

        public GrFingerXCtrl GrFinger;
        public stdole.IPictureDisp Imagem;
        
        public string DirLicenca{ get; set;}
        public string LibPath{ get; set;}

        public Templates Templates {
            get { return FTemplates; }
            set { FTemplates = value; }
        }

        public bool ServicoPontoInstalado
        {
            get;set;
        }


        public Template Template {
            get { return FTemplate; }
        }

        /// <summary>
        /// The file check runs first and the licence folder is set before Initialize. A negative
        /// code from either step is returned, otherwise the result of CapInitialize.
        /// </summary>
        public int Inicializa()
        {
            GRConstants rc = VerifiecaArquivos();

            if (rc == GRConstants.GR_OK)
            {
                GrFinger.SetLicenseFolder(DirLicenca);

                rc = (GRConstants)GrFinger.Initialize();

                if ((int)rc < 0)
                    return (int)rc;
                else return GrFinger.CapInitialize();
            }
            else
            {
                return (int)rc;
            }
        }

        public void finaliza()
        {
            GrFinger.Finalize();
            GrFinger.CapFinalize();
        }

        /// <summary>
        /// Size goes in as the buffer capacity and comes back as the extracted length. The
        /// library's return value is negative on error and otherwise recorded as Qualidade.
        /// </summary>
        public int ExtractTemplate()
        {
            FTemplate.Size = 10000;
            int lRet = GrFinger.Extract(ref Raw.Img, Raw.Width, Raw.Height, Raw.Res, ref FTemplate.Tpt, ref FTemplate.Size, (int)GRConstants.GR_DEFAULT_CONTEXT);
            if (lRet < 0)
            {
                FTemplate.Size = 0;
                FTemplate.Qualidade = 0;
            }
            FTemplate.Qualidade = lRet;
            return lRet;
        }

        /// <summary>
        /// Returns the first positive Verify result among the person's entries, with score from
        /// that comparison. It returns 0 when none matches or the person has no entries, and
        /// ERROR_INVALID_TEMPLATE when no valid capture exists.
        /// </summary>
        public int Verify(int id, ref int score)
        {
            int fret, ret;

            if (!FTemplate.IsValid())
                fret = ERROR_INVALID_TEMPLATE;
            else
            {
                foreach (var tpt in this.Templates.Where(t => t.PessoaId.Equals(id)))
                {
                    ret = 0;
                    if (!tpt.IsValid())
                    {
                        ret = ERROR_INVALID_TEMPLATE;
                        continue;
                    }
                    ret = GrFinger.Verify(ref FTemplate.Tpt, ref tpt.Tpt, ref score, 0);

                    if (ret > 0)
                    {
                        fret = ret;
                        return fret;
                    }
                }
                fret = 0;
            }
            return fret;
        }

        public int Identify(ref int score)
        {
            if (!FTemplate.IsValid()) return ERROR_INVALID_TEMPLATE;

            // The captured template is loaded once as the probe, and each stored entry is then
            // compared against it.
            GRConstants rc = (GRConstants)GrFinger.IdentifyPrepare(ref FTemplate.Tpt, (int)GRConstants.GR_DEFAULT_CONTEXT);
            if ((int)rc < 0) return (int)rc;

            foreach (var tpt in this.Templates)
            {
                rc = (GRConstants)GrFinger.Identify(ref tpt.Tpt, ref score, (int)GRConstants.GR_DEFAULT_CONTEXT);

                if (rc == GRConstants.GR_MATCH)
                {
                    return tpt.PessoaId;
                }

            }

            // After the loop, rc holds only the last comparison's code. A negative code is
            // returned, otherwise 0 means no match.
            if ((int)rc < 0)
            {
                return (int)rc;
            }
            else return 0;
        }

        /// <summary>
        /// Checks the library file, then the licence folder, then the agreement file. It logs a
        /// warning and returns the code of the first missing one.
        /// </summary>
        public GRConstants VerifiecaArquivos()
        {
            if (!File.Exists(LibPath))
            {
                Sistema.RegistrarEvento(TipoRegistroEvento.Aviso, "Arquivo: " + LibPath + " não pode ser encontrado");
                return (GRConstants)ERROR_INVALID_TEMPLATE;
            }

            if (!Directory.Exists(DirLicenca))
            {
                Sistema.RegistrarEvento(TipoRegistroEvento.Aviso, "O Diretório: " + Path.Combine(DirLicenca, "\\") + " não pode ser encontrado");
                return (GRConstants)ERROR_LICENSE_FILE_NOT_FOUND;
            }


            if (!File.Exists(Path.Combine(DirLicenca, "\\") + "GrFingerLicenseAgreement.txt"))
            {
                Sistema.RegistrarEvento(TipoRegistroEvento.Aviso, "O Arquivo: " + Path.Combine(DirLicenca, "\\") + "GrFingerLicenseAgreement.txt não pode ser encontrado");
                return (GRConstants)ERROR_LICENSE_FILE_NOT_FOUND;
            }
            
            return (GRConstants)GRConstants.GR_OK;
        }

        /// <summary>
        /// Plugging in a sensor starts capture on it, and unplugging stops it.
        /// </summary>
        private void GrFinger_SensorPlug(string idSensor)
        {
            GrFinger.CapStartCapture(idSensor);
        }

        private void GrFinger_SensorUnplug(string idSensor)
        {
            GrFinger.CapStopCapture(idSensor);
        }

        private void GrFinger_ImageAcquired(string idSensor, int width, int height, ref object rawImage, int res)
        {
            // Raw must be filled before ExtractTemplate, which reads the image from it. Imagem is
            // drawn only when a caller has set it.
            Raw.Img = rawImage;
            Raw.Width = width;
            Raw.Height = height;
            Raw.Res = res;
            ExtractTemplate();

            if (Imagem != null)
                GrFinger.CapRawImageToHandle(ref Raw.Img, (int)Raw.Width, (int)Raw.Height, (int)Raw.Res, ref Imagem);
        }


    }
}
