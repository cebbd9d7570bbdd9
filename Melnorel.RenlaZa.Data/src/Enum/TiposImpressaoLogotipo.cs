/*
 * Logo printing choice. The default 0 is ImprimeCupomNFCE, not NaoImprime.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposImpressaoLogotipo
    {
        ImprimeCupomNFCE = 0,
        NaoImprime = 1
    }
}
