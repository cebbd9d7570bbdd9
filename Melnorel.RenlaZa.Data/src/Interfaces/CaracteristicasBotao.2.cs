/*
 * Describes one on-screen button by its id, caption, image file, shortcut key and width. Key is
 * the WPF key enumeration from System.Windows.Input.
 */
using System.Windows.Input;

namespace Melnorel.RenlaZa.Data.Interfaces
{
    public class CaracteristicasBotao
    {
        /// <summary>
        /// Identificador único do botão
        /// </summary>
        public int Id
        {
            get; set;
        }
        /// <summary>
        /// Descrição/caption associada ao botão, caso ele exista
        /// </summary>
        public string Caption
        {
            get; set;
        }
        /// <summary>
        /// Nome completo do arquivo com a imagem que será exibida no botão, caso exista alguma
        /// </summary>
        public string NomeArquivoImagem
        {
            get; set;
        }
        /// <summary>
        /// Tecla que associada ao botão
        /// </summary>
        public Key TeclaAtalho
        {
            // Left unset, this is Key.None, the zero value, so a button without a shortcut carries
            // Key.None.
            get; set;
        }
        /// <summary>
        /// Largura do botão
        /// </summary>
        public double LarguraBotao
        {
            // Left unset, the width is 0.
            get; set;
        }
    }
}
