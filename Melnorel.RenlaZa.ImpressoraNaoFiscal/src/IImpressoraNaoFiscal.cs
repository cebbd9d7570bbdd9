/*
 * Contract for a non-fiscal printer driver: open a port with speed and column count, print text,
 * cut, read status, close, report the maker, check and fire the drawer, and set a logo.
 */
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal
{
    public interface IImpressoraNaoFiscal
    {
        RetornoImpressoraNaoFiscal AbrirPorta(string porta, string velocidadePorta, int numeroColunasImpressao);
        RetornoImpressoraNaoFiscal ImprimirTexto(string texto);
        RetornoImpressoraNaoFiscal FecharPorta();
        RetornoImpressoraNaoFiscal AcionarGuilhotina(bool corteTotal);
        RetornoImpressoraNaoFiscal LerStatus();
        FabricanteImpressoraNaoFiscal ObterFabricante();
        TiposStatusGaveta VerificarEstadoGaveta();
        void AcionarGaveta();
        bool DefinirLogotipo(string caminhoLogotipo);
    }
}
