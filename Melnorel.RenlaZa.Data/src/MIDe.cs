/*
 * Two data-only classes: RetornoMIDe collects a response's key, status code, reason text, protocol
 * number, return DateTime and raw Xml, and EmissorMIDe pairs a CNPJ with a URL string.
 */
using System;

namespace Melnorel.RenlaZa.Data
{
    public class RetornoMIDe
    {
        public string chNFe { get; set; }
        public string cStat { get; set; }
        public string xMotivo { get; set; }
        public string nProt { get; set; }
        public DateTime dhRetorno { get; set; }
        public string Xml { get; set; }
    }

    public class EmissorMIDe
    {
        public string CNPJ { get; set; }
        public string URLConsultaDanfePorChaveAcesso { get; set; }
    }
}
