/*
 * Assembly Melnorel.RenlaZa.UI.Resources: the images of the screens, embedded from the Images folder and
 * found by file name.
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
