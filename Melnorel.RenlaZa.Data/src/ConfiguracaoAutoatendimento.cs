/*
 * Holds self-service kiosk settings: instalment limits, the store-card button's label, colours and
 * image, a start-screen image and the owning Empresa. Colours are stored as hex text and turned
 * into WPF colours on read, with fixed defaults when blank. Images are stored as bytes and
 * converted to BitmapSource on each call.
 */
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Melnorel.RenlaZa.Data
{
    public class ConfiguracaoAutoatendimento
    {
        #region Getter / Setter

        public virtual Int32 Id { get; set; }
        public virtual Nullable<int> QuantidadeMaximaParcelas { get; set; }
        public virtual Nullable<double> ValorMininoParcela { get; set; }
        public virtual String NomeBotaoCartaoLoja { get; set; }

        public virtual String CorBotaoCartaoLojaHex { get; set; }
        public virtual System.Windows.Media.Color CorBotaoCartaoLoja
        {
            get
            {
                if (Util.IsNullOrEmpty(CorBotaoCartaoLojaHex)) return Color.FromRgb(110, 75, 135); //dark purple padrao
                else
                {
                    // Reading the colour writes back the prefixed text, so "FF0000" becomes
                    // "#FF0000"; the check looks for "#" anywhere in the text, not only at the
                    // start.
                    if (!CorBotaoCartaoLojaHex.Contains("#")) CorBotaoCartaoLojaHex = "#" + CorBotaoCartaoLojaHex;
                    // ColorConverter throws a FormatException on text it cannot parse, so a badly
                    // stored hex value fails on read.
                    return (Color)ColorConverter.ConvertFromString(CorBotaoCartaoLojaHex);
                }
            }
        }

        public virtual String CorTextoBotaoCartaoLojaHex { get; set; }
        public virtual System.Windows.Media.Color CorTextoBotaoCartaoLoja
        {
            get
            {
                if (Util.IsNullOrEmpty(CorTextoBotaoCartaoLojaHex)) return Color.FromRgb(255, 255, 255); //branco padrao
                else
                {
                    // Same write-back as the button colour.
                    if (!CorTextoBotaoCartaoLojaHex.Contains("#")) CorTextoBotaoCartaoLojaHex = "#" + CorTextoBotaoCartaoLojaHex;
                    return (Color)ColorConverter.ConvertFromString(CorTextoBotaoCartaoLojaHex);
                }
            }
        }

        public virtual byte[] ImagemBotaoCartaoLoja { get; set; }
        /// <summary>
        /// Converts on every call; nothing is cached.
        /// </summary>
        public virtual System.Windows.Media.Imaging.BitmapSource RetornaImagemBotaoCartaoLoja() { return Util.ConvertBytesToBitmapSource(ImagemBotaoCartaoLoja); }

        public virtual byte[] ImagemTelaInicial { get; set; }
        public virtual System.Windows.Media.Imaging.BitmapSource RetornaImagemTelaInicial() { return Util.ConvertBytesToBitmapSource(ImagemTelaInicial); }

        public virtual DateTime DataAlteracao { get; set; }
        public virtual Empresa Empresa { get; set; }
        #endregion
    }
}
