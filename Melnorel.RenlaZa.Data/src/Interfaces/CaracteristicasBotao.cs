/*
 * Holds one screen button's settings: numeric id, caption text, image file name, WPF shortcut Key
 * and button width.
 */
using System.Windows.Input;

namespace Melnorel.RenlaZa.Data.Interfaces
{
    public class CaracteristicasBotao
    {
        public int Id { get; set; }
        public string Caption { get; set; }
        public string NomeArquivoImagem { get; set; }
        public Key TeclaAtalho { get; set; }
        public double LarguraBotao { get; set; }
    }
}
