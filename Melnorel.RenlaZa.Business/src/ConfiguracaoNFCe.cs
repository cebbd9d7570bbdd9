namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Uma configuração (tag e valor) a gravar num dos arquivos XML da biblioteca de NFC-e.
    /// </summary>
    public class ConfiguracaoNFCe
    {
        public enum ArquivosXML
        {
            GNE_Framework,
            DarumaFramework
        }

        public string CaminhoTag { get; set; }
        public string Valor { get; set; }
        public ArquivosXML ArquivoXML { get; set; }

        public ConfiguracaoNFCe(string caminhoTag, string valor, ArquivosXML arquivoXML)
        {
            CaminhoTag = caminhoTag;
            Valor = valor;
            ArquivoXML = arquivoXML;
        }
    }
}
