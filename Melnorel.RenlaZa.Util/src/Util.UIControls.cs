using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Melnorel.RenlaZa
{
    // Membros de Util usados pelos controles de interface (parte 004).
    public static partial class Util
    {
        /// <summary>
        /// Item de ComboBox montado a partir de um valor de enum (Id = valor numérico, Descricao = descrição do membro).
        /// </summary>
        public class ItemEnumComboBox
        {
            public int Id { get; set; }
            public string Descricao { get; set; }
            public override string ToString() { return Descricao; }
        }

        /// <summary>
        /// Um item por membro do enum, na ordem dos valores; a descrição vem do atributo Description, senão do nome.
        /// </summary>
        public static List<object> ObterValoresEnumParaComboBox<T>() where T : struct
        {
            return Enum.GetValues(typeof(T)).Cast<object>().Select(valor =>
            {
                DescriptionAttribute descricao = (DescriptionAttribute)Attribute.GetCustomAttribute(
                    typeof(T).GetField(Enum.GetName(typeof(T), valor)), typeof(DescriptionAttribute));
                return (object)new ItemEnumComboBox { Id = Convert.ToInt32(valor), Descricao = descricao != null ? descricao.Description : valor.ToString() };
            }).ToList();
        }

        /// <summary>
        /// Texto de uma tecla de atalho para os botões, por exemplo "Ctrl+Shift+F2", "Enter", "Esc", "5".
        /// </summary>
        public static string ObterDescricaoTecla(Key tecla, ModifierKeys modificador = ModifierKeys.None)
        {
            string descricao;
            if (tecla >= Key.D0 && tecla <= Key.D9) descricao = (tecla - Key.D0).ToString();
            else if (tecla >= Key.NumPad0 && tecla <= Key.NumPad9) descricao = (tecla - Key.NumPad0).ToString();
            else if (tecla == Key.Return) descricao = "Enter";
            else if (tecla == Key.Escape) descricao = "Esc";
            else if (tecla == Key.Back) descricao = "Backspace";
            else if (tecla == Key.Delete) descricao = "Del";
            else if (tecla == Key.Add || tecla == Key.OemPlus) descricao = "+";
            else if (tecla == Key.Subtract || tecla == Key.OemMinus) descricao = "-";
            else if (tecla == Key.Multiply) descricao = "*";
            else if (tecla == Key.Divide) descricao = "/";
            else if (tecla == Key.None) descricao = string.Empty;
            else descricao = tecla.ToString();

            if ((modificador & ModifierKeys.Alt) != 0) descricao = "Alt+" + descricao;
            if ((modificador & ModifierKeys.Shift) != 0) descricao = "Shift+" + descricao;
            if ((modificador & ModifierKeys.Control) != 0) descricao = "Ctrl+" + descricao;
            return descricao;
        }

        /// <summary>
        /// Data digitada (com ou sem barras, ano com 2 ou 4 dígitos, ou só dia/mês do ano corrente) no formato
        /// dd/MM/yyyy; vazio quando não é uma data válida.
        /// </summary>
        public static string TryParseDate(string texto)
        {
            DateTime data;
            string[] formatos = { "d/M/yyyy", "d/M/yy", "ddMMyyyy", "ddMMyy", "d/M" };
            if (texto != null && DateTime.TryParseExact(texto.Trim(), formatos, new CultureInfo("pt-BR"), DateTimeStyles.None, out data))
                return data.ToString("dd/MM/yyyy");
            return string.Empty;
        }

        /// <summary>
        /// Hora digitada (HH:mm, HH:mm:ss ou HHmm) no dia de hoje; DateTime.MinValue quando não é uma hora válida.
        /// </summary>
        public static DateTime TryParseTime(string texto)
        {
            DateTime hora;
            string[] formatos = { "H:mm", "H:mm:ss", "HHmm", "HHmmss" };
            if (texto != null && DateTime.TryParseExact(texto.Trim(), formatos, CultureInfo.InvariantCulture, DateTimeStyles.None, out hora))
                return DateTime.Today.Add(hora.TimeOfDay);
            return DateTime.MinValue;
        }

        /// <summary>
        /// Imagem do System.Drawing convertida para uso no WPF.
        /// </summary>
        public static BitmapSource ImageToBitmapSource(System.Drawing.Image imagem)
        {
            if (imagem == null) return null;
            using (MemoryStream stream = new MemoryStream())
            {
                imagem.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }

        /// <summary>
        /// Confere o CMC7 do cheque (30 dígitos em três campos: 8, 10 e 12; separadores são ignorados) pelos três
        /// dígitos verificadores de módulo 10: o 8º dígito verifica o segundo campo, o 1º do terceiro campo
        /// verifica os 7 primeiros e o último verifica os 10 dígitos da conta.
        /// </summary>
        public static bool ValidarCMC7(string cmc7)
        {
            string digitos = new string((cmc7 ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digitos.Length != 30) return false;
            string campo1 = digitos.Substring(0, 8), campo2 = digitos.Substring(8, 10), campo3 = digitos.Substring(18, 12);
            return calcularModulo10CMC7(campo2) == campo1[7] - '0'
                && calcularModulo10CMC7(campo1.Substring(0, 7)) == campo3[0] - '0'
                && calcularModulo10CMC7(campo3.Substring(1, 10)) == campo3[11] - '0';
        }

        private static int calcularModulo10CMC7(string numero)
        {
            int soma = 0, peso = 2;
            for (int i = numero.Length - 1; i >= 0; i--)
            {
                int produto = (numero[i] - '0') * peso;
                soma += produto / 10 + produto % 10;
                peso = peso == 2 ? 1 : 2;
            }
            return (10 - soma % 10) % 10;
        }

        /// <summary>
        /// Banco (3 dígitos), agência (4), conta (10 dígitos do terceiro campo) e número do cheque (6) do CMC7.
        /// </summary>
        public static void ExtrairDadosCMC7(string cmc7, ref int codigoBanco, ref int numeroAgencia, ref int numeroConta, ref int numeroCheque)
        {
            string digitos = new string((cmc7 ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digitos.Length != 30) return;
            codigoBanco = int.Parse(digitos.Substring(0, 3));
            numeroAgencia = int.Parse(digitos.Substring(3, 4));
            numeroCheque = int.Parse(digitos.Substring(11, 6));
            numeroConta = (int)long.Parse(digitos.Substring(19, 10));
        }

        /// <summary>
        /// Visita virtual (acesso remoto do técnico pelo código PIN). O programa de suporte remoto não existe nesta
        /// instalação (a menos que o caminho dele seja informado), então a sessão não é aberta: a mensagem diz isso e não se pede outro PIN.
        /// </summary>
        public static string IniciarAcessoRemotoLogMeIn(int codigoPIN, string caminhoPrograma, out bool exibirResultado, out bool tentarNovamente)
        {
            exibirResultado = true;
            tentarNovamente = false;
            string programa = caminhoPrograma;
            if (programa == null || !File.Exists(programa))
                return string.Format("Não foi possível iniciar o acesso remoto (PIN {0}): o programa de suporte remoto não está instalado.", codigoPIN);
            System.Diagnostics.Process.Start(programa, codigoPIN.ToString());
            return string.Format("Acesso remoto iniciado com o PIN {0}.", codigoPIN);
        }
    }
}
