using System;

namespace Melnorel.RenlaZa
{
    public static partial class Util
    {
        /// <summary>
        /// Frase com no máximo tamanhoMaximo caracteres, cortada no fim da última palavra inteira que cabe
        /// (uma palavra maior que o limite é cortada no limite). Com reticencias, "..." entra no limite.
        /// </summary>
        public static string TruncarFraseSemQuebrarPalavra(string frase, int tamanhoMaximo, bool reticencias = false)
        {
            if (frase == null || frase.Length <= tamanhoMaximo)
                return frase;
            int limite = reticencias ? Math.Max(tamanhoMaximo - 3, 0) : tamanhoMaximo;
            int corte = frase.LastIndexOf(' ', limite);
            string truncada = (corte > 0 ? frase.Substring(0, corte) : frase.Substring(0, limite)).TrimEnd();
            return reticencias ? truncada + "..." : truncada;
        }

        /// <summary>
        /// Verdadeiro quando ano, mês e dia formam uma data do calendário.
        /// </summary>
        public static bool IsValidDate(int ano, int mes, int dia)
        {
            return ano >= 1 && ano <= 9999 && mes >= 1 && mes <= 12 && dia >= 1 && dia <= DateTime.DaysInMonth(ano, mes);
        }

        /// <summary>
        /// Converte o texto (número decimal de 0 a 255) em byte.
        /// </summary>
        public static byte ToByte(this string valor)
        {
            return Convert.ToByte(valor);
        }

        /// <summary>
        /// Carrega o tema Posto Fácil: o primeiro dicionário de recursos do aplicativo passa a ser
        /// Themes/TemaPostoFacil.xaml dos controles de interface (como CarregarTemaAntigo faz com o tema antigo).
        /// </summary>
        public static void CarregarTemaPostoFacil()
        {
            System.Windows.Application aplicativo = System.Windows.Application.Current;
            if (aplicativo == null)
                return;
            System.Windows.ResourceDictionary tema = new System.Windows.ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Controls;component/Themes/TemaPostoFacil.xaml", UriKind.RelativeOrAbsolute)
            };
            if (aplicativo.Resources.MergedDictionaries.Count > 0)
                aplicativo.Resources.MergedDictionaries[0] = tema;
            else
                aplicativo.Resources.MergedDictionaries.Add(tema);
        }

        /// <summary>
        /// Inscrição estadual: as regras de cada UF (dígitos verificadores, tamanhos) não estão no
        /// repositório, então só é verificado que o valor é ISENTO ou formado por dígitos (pontos, traços,
        /// barras e espaços desconsiderados). A UF é recebida para quando as regras existirem.
        /// </summary>
        public static bool ValidarIE(string inscricaoEstadual, string uf)
        {
            if (IsNullOrTrimEmpty(inscricaoEstadual))
                return false;
            string valor = inscricaoEstadual.Trim().ToUpper();
            if (valor == "ISENTO")
                return true;
            valor = valor.Replace(".", string.Empty).Replace("-", string.Empty).Replace("/", string.Empty).Replace(" ", string.Empty);
            if (valor.Length == 0)
                return false;
            foreach (char c in valor)
                if (!char.IsDigit(c))
                    return false;
            return true;
        }

        /// <summary>
        /// Antes da primeira conexão: registra no log quando a biblioteca cliente do Firebird (fbclient)
        /// não é encontrada. O provedor FirebirdClient conecta ao servidor sem ela; o aviso serve a
        /// quem precise de recursos que a usam.
        /// </summary>
        public static void VerificarExistenciaArquivosNecessariosFirebird()
        {
            if (!FirebirdUtil.TryLoadClientLibrary())
                GerarLog(TiposLog.BancoInicializacao, "Biblioteca cliente do Firebird (" + FirebirdUtil.FB_CLIENT_DLL + ") não encontrada.");
        }

        /// <summary>
        /// Nome do módulo em execução definido pelo aplicativo (PDV ou PDA), inclusive quando o PDV
        /// alterna para o modo PDA no mesmo processo; null até um dos métodos abaixo ser chamado.
        /// </summary>
        public static string NomeModuloDefinido { get; private set; }

        /// <summary>O aplicativo em execução é o PDV (CFWin).</summary>
        public static void DefinirNomesModuloPDV()
        {
            NomeModuloDefinido = "CFWin";
        }

        /// <summary>O aplicativo em execução é o PDA (PDADesktop).</summary>
        public static void DefinirNomesModuloPDA()
        {
            NomeModuloDefinido = "PDADesktop";
        }
    }
}
