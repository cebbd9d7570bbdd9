// Stand-in for ACBrFramework's scale component (ACBrFramework.BAL: ACBrBAL, ModeloBal), which no package registry
// serves. The scale is a device: this plain stand-in has none attached. Ativar needs a model and a port; LePeso
// answers with the weight lying on the scale, read from the text file ACBrBAL_<port>.txt in the temporary folder
// (a decimal number, '.' or ',' as separator); when that file is missing the scale does not answer and LePeso
// throws a TimeoutException after the given wait, as a scale that is off would.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace ACBrFramework.BAL
{
    public enum ModeloBal
    {
        Nenhum,
        Filizola,
        Toledo
    }

    public class ACBrBAL
    {
        public ModeloBal Modelo { get; set; }

        public string Porta { get; set; }

        public bool Ativo { get; private set; }

        public void Ativar()
        {
            if (Modelo == ModeloBal.Nenhum)
                throw new InvalidOperationException("Modelo de balança não definido.");
            if (string.IsNullOrEmpty(Porta))
                throw new InvalidOperationException("Porta de comunicação da balança não definida.");
            Ativo = true;
        }

        public void Desativar()
        {
            Ativo = false;
        }

        /// <summary>Weight on the scale, waiting at most timeOut milliseconds for its answer.</summary>
        public decimal LePeso(int timeOut)
        {
            if (!Ativo)
                throw new InvalidOperationException("Balança não está ativa.");
            string arquivo = Path.Combine(Path.GetTempPath(), "ACBrBAL_" + string.Join("_", Porta.Split(Path.GetInvalidFileNameChars())) + ".txt");
            DateTime limite = DateTime.Now.AddMilliseconds(timeOut);
            while (!File.Exists(arquivo))
            {
                if (DateTime.Now >= limite)
                    throw new TimeoutException("A balança não respondeu na porta " + Porta + ".");
                Thread.Sleep(50);
            }
            string texto = File.ReadAllText(arquivo).Trim().Replace(',', '.');
            return decimal.Parse(texto, NumberStyles.Number, CultureInfo.InvariantCulture);
        }
    }
}
