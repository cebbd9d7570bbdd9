// Stand-in for the GrFingerX fingerprint reader library (GrFingerXLib: GrFingerXCtrl, GRConstants, RawImage), which no
// package registry serves. The reader is a device: this plain stand-in has no sensor. It starts when its licence
// folder exists, turns a raw image (byte[]) given to Extract into a template (a 4-byte length and the SHA-256 of the
// image bytes), and Verify/Identify match two templates when they come from the same image bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace GrFingerXLib
{
    public enum GRConstants
    {
        GR_OK = 0,
        GR_MATCH = 1,
        GR_DEFAULT_CONTEXT = 0
    }

    /// <summary>Image handed over by the reader's acquisition event.</summary>
    public struct RawImage
    {
        public object Img;
        public int Width;
        public int Height;
        public int Res;
    }

    public class GrFingerXCtrl
    {
        // Negative results of this stand-in (the project treats any negative result as an error).
        private const int ERRO_NAO_INICIALIZADO = -1;
        private const int ERRO_PARAMETRO = -2;
        private const int ERRO_PASTA_LICENCA = -3;

        private string pastaLicenca;
        private bool inicializado;
        private bool capturaInicializada;
        private readonly HashSet<string> sensoresCapturando = new HashSet<string>();
        private byte[] modeloIdentificacao;

        public void SetLicenseFolder(string pasta)
        {
            pastaLicenca = pasta;
        }

        public int Initialize()
        {
            if (string.IsNullOrEmpty(pastaLicenca) || !Directory.Exists(pastaLicenca))
                return ERRO_PASTA_LICENCA;
            inicializado = true;
            return (int)GRConstants.GR_OK;
        }

        public int CapInitialize()
        {
            if (!inicializado)
                return ERRO_NAO_INICIALIZADO;
            capturaInicializada = true;
            return (int)GRConstants.GR_OK;
        }

#pragma warning disable CS0465 // the library's own name for closing it
        public int Finalize()
#pragma warning restore CS0465
        {
            inicializado = false;
            modeloIdentificacao = null;
            return (int)GRConstants.GR_OK;
        }

        public int CapFinalize()
        {
            capturaInicializada = false;
            sensoresCapturando.Clear();
            return (int)GRConstants.GR_OK;
        }

        public int CapStartCapture(string idSensor)
        {
            if (!capturaInicializada)
                return ERRO_NAO_INICIALIZADO;
            sensoresCapturando.Add(idSensor);
            return (int)GRConstants.GR_OK;
        }

        public int CapStopCapture(string idSensor)
        {
            sensoresCapturando.Remove(idSensor);
            return (int)GRConstants.GR_OK;
        }

        /// <summary>No screen here: the image is not drawn and the picture is left as it is.</summary>
        public int CapRawImageToHandle(ref object rawImage, int width, int height, int res, ref stdole.IPictureDisp imagem)
        {
            return rawImage is byte[] ? (int)GRConstants.GR_OK : ERRO_PARAMETRO;
        }

        /// <summary>Writes the template into tpt; size goes in as the buffer's capacity and comes back as its length.</summary>
        public int Extract(ref object rawImage, int width, int height, int res, ref Array tpt, ref int size, int context)
        {
            if (!inicializado)
                return ERRO_NAO_INICIALIZADO;
            byte[] imagem = rawImage as byte[];
            if (imagem == null || width <= 0 || height <= 0 || imagem.Length < width * height)
                return ERRO_PARAMETRO;
            byte[] modelo = CriarModelo(imagem, width * height);
            if (tpt == null || tpt.Length < modelo.Length || size < modelo.Length)
                return ERRO_PARAMETRO;
            Array.Copy(modelo, tpt, modelo.Length);
            size = modelo.Length;
            return (int)GRConstants.GR_OK;
        }

        public int Verify(ref Array tptConsulta, ref Array tptReferencia, ref int score, int context)
        {
            if (!inicializado)
                return ERRO_NAO_INICIALIZADO;
            byte[] consulta = LerModelo(tptConsulta), referencia = LerModelo(tptReferencia);
            if (consulta == null || referencia == null)
                return ERRO_PARAMETRO;
            return Comparar(consulta, referencia, ref score);
        }

        public int IdentifyPrepare(ref Array tptConsulta, int context)
        {
            if (!inicializado)
                return ERRO_NAO_INICIALIZADO;
            modeloIdentificacao = LerModelo(tptConsulta);
            return modeloIdentificacao == null ? ERRO_PARAMETRO : (int)GRConstants.GR_OK;
        }

        public int Identify(ref Array tptReferencia, ref int score, int context)
        {
            if (!inicializado || modeloIdentificacao == null)
                return ERRO_NAO_INICIALIZADO;
            byte[] referencia = LerModelo(tptReferencia);
            if (referencia == null)
                return ERRO_PARAMETRO;
            return Comparar(modeloIdentificacao, referencia, ref score);
        }

        private static byte[] CriarModelo(byte[] imagem, int tamanho)
        {
            byte[] resumo;
            using (SHA256 sha = SHA256.Create())
                resumo = sha.ComputeHash(imagem, 0, tamanho);
            byte[] modelo = new byte[4 + resumo.Length];
            BitConverter.GetBytes(resumo.Length).CopyTo(modelo, 0);
            resumo.CopyTo(modelo, 4);
            return modelo;
        }

        // The template's own bytes (without the length prefix); null when the array holds no valid template.
        private static byte[] LerModelo(Array tpt)
        {
            byte[] bytes = tpt as byte[];
            if (bytes == null || bytes.Length < 4)
                return null;
            int tamanho = BitConverter.ToInt32(bytes, 0);
            if (tamanho <= 0 || bytes.Length < 4 + tamanho)
                return null;
            byte[] modelo = new byte[tamanho];
            Array.Copy(bytes, 4, modelo, 0, tamanho);
            return modelo;
        }

        private static int Comparar(byte[] a, byte[] b, ref int score)
        {
            bool iguais = a.Length == b.Length;
            for (int i = 0; iguais && i < a.Length; i++)
                iguais = a[i] == b[i];
            score = iguais ? 100 : 0;
            return iguais ? (int)GRConstants.GR_MATCH : 0;
        }
    }
}
