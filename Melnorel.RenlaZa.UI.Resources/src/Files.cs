/*
 * Assembly Melnorel.RenlaZa.UI.Resources: GetImageFile looks an image up by file name among the resources
 * embedded in this assembly. The repository has none of the images, so nothing is embedded and it returns null.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.UI.Resources
{
    /// <summary>
    /// Arquivos (imagens) embutidos neste assembly.
    /// </summary>
    public static class Files
    {
        /// <summary>
        /// Obtém a imagem embutida com o nome de arquivo informado; null se não existir.
        /// </summary>
        public static Image GetImageFile(string nomeArquivo)
        {
            Assembly assembly = typeof(Files).Assembly;
            string recurso = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith("." + nomeArquivo, StringComparison.OrdinalIgnoreCase));
            if (recurso == null) return null;

            using (Stream stream = assembly.GetManifestResourceStream(recurso))
                return new Bitmap(Image.FromStream(stream));
        }
    }
}
