/*
 * AdministracaoRemota: mensagens da administração remota apresentadas no PDV (parte 014). As mensagens
 * vêm do parâmetro remoto "Mensagens" (lista JSON de Mensagem); as que o operador confirmou ter lido
 * ficam registradas em Config\MensagensLidas.txt (um Id por linha) e não voltam a ser apresentadas.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public static partial class AdministracaoRemota
    {
        private static string arquivoMensagensLidas
        {
            get { return Path.Combine(Util.PastaConfig, "MensagensLidas.txt"); }
        }

        /// <summary>
        /// Mensagens ainda não lidas; lista vazia quando o parâmetro não pôde ser lido.
        /// </summary>
        public static IList<Mensagem> ObterMensagens()
        {
            string json = LerParametroRemoto("Mensagens");
            if (Util.IsNullOrTrimEmpty(json))
                return new List<Mensagem>();

            try
            {
                List<Mensagem> mensagens = Util.ToObjectFromJson<List<Mensagem>>(json) ?? new List<Mensagem>();
                HashSet<string> lidas = new HashSet<string>(File.Exists(arquivoMensagensLidas) ? File.ReadAllLines(arquivoMensagensLidas) : new string[0]);
                return mensagens.Where(m => !lidas.Contains(m.Id.ToString())).ToList();
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Extra, "Falha ao ler as mensagens da administração remota: " + ex.Message);
                return new List<Mensagem>();
            }
        }

        /// <summary>
        /// Registra que a mensagem foi lida, para não ser apresentada de novo.
        /// </summary>
        public static void ConfirmarLeituraMensagem(Mensagem mensagem)
        {
            if (mensagem == null)
                return;
            File.AppendAllText(arquivoMensagensLidas, mensagem.Id + Environment.NewLine);
        }
    }
}
