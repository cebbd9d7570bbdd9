/*
 * Categories of downloadable files: 0 means undefined and 1 the installer.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum CategoriaArquivoDownload
    {
        Indefinida = 0,
        InstaladorCFWin = 1,
        // usados pela replicação (020); os arquivos "cfwin" são o instalador
        RenlaZaWin = InstaladorCFWin,
        RenlaZaAdmin = 3        
    }
}
