using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace Melnorel.RenlaZa
{
    public static partial class Util
    {
        /// <summary>
        /// Nome da retaguarda (o sistema de gestão do posto) nas mensagens ao operador.
        /// </summary>
        public static string RetaguardaNome
        {
            get { return "Retaguarda"; }
        }

        [DllImport("msvcrt.dll", EntryPoint = "_fpreset", CallingConvention = CallingConvention.Cdecl)]
        private static extern void fpreset();

        [DllImport("libm.so.6", EntryPoint = "fesetenv")]
        private static extern int fesetenv(IntPtr ambiente);

        /// <summary>
        /// Devolve a unidade de ponto flutuante ao estado padrão depois das chamadas aos drivers
        /// nativos (TEF, ECF), que podem deixar a precisão e o arredondamento alterados: _fpreset no
        /// Windows, fesetenv(FE_DFL_ENV) nos demais sistemas.
        /// </summary>
        public static void ResetFloatingPoint()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                fpreset();
            else
                fesetenv(new IntPtr(-1));
        }

        /// <summary>
        /// Processa as mensagens pendentes da tela (o que já está na fila do Dispatcher) antes de
        /// continuar.
        /// </summary>
        public static void DoEvents()
        {
            DispatcherFrame quadro = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(f => { ((DispatcherFrame)f).Continue = false; return null; }), quadro);
            Dispatcher.PushFrame(quadro);
        }

        /// <summary>
        /// Valor de chave=valor na seção do arquivo .ini; valorPadrao se o arquivo, a seção ou a
        /// chave não existem.
        /// </summary>
        public static string LerCampoArquivoIni(string arquivo, string secao, string chave, string valorPadrao)
        {
            if (!File.Exists(arquivo))
                return valorPadrao;
            bool secaoAtual = false;
            foreach (string linha in File.ReadAllLines(arquivo, Encoding.Default).Select(l => l.Trim()))
            {
                if (linha.StartsWith("["))
                    secaoAtual = linha.Equals("[" + secao + "]", StringComparison.OrdinalIgnoreCase);
                else if (secaoAtual && linha.Contains("=") && linha.Substring(0, linha.IndexOf('=')).Trim().Equals(chave, StringComparison.OrdinalIgnoreCase))
                    return linha.Substring(linha.IndexOf('=') + 1).Trim();
            }
            return valorPadrao;
        }

        public static string ObterApenasLetrasENumeros(this string valor)
        {
            return valor == null ? string.Empty : Regex.Replace(valor, "[^A-Za-z0-9]", string.Empty);
        }

        /// <summary>
        /// CPF com 11 dígitos (a máscara é ignorada) e os dois dígitos verificadores corretos.
        /// Sequências de um só dígito repetido não são aceitas.
        /// </summary>
        public static bool CPFValido(this string cpf)
        {
            string numeros = ObterApenasNumeros(cpf ?? string.Empty);
            if (numeros.Length != 11 || numeros.Distinct().Count() == 1)
                return false;
            for (int posicaoDigito = 9; posicaoDigito < 11; posicaoDigito++)
            {
                int soma = 0;
                for (int i = 0; i < posicaoDigito; i++)
                    soma += (numeros[i] - '0') * (posicaoDigito + 1 - i);
                if (soma * 10 % 11 % 10 != numeros[posicaoDigito] - '0')
                    return false;
            }
            return true;
        }
    }
}
