using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe com definição padrão de qual a documento principal e contingência para cada UF, da lista de documentos
    /// permitidos. Se a UF não permitir contingência, TiposDocumentoFiscal.Nenhum estará selecionado na lista da contingência.
    /// Esta classe deve conter todos os estados, com modo principal e contingência, definindo qual documento é padrão para uso.
    /// </summary>
    public class DefinicaoDocumentosFiscaisPermitidosPorUF
    {
        /// <summary>String contendo a identificação da UF, exemplo PA, PE, MA.</summary>
        public string UF { get; set; }

        /// <summary>Lista dos documentos fiscais que podem ser usados em modo principal.</summary>
        public List<TiposDocumentoFiscal> DocumentosFiscaisPermitidos_Principal { get; set; }

        /// <summary>
        /// Lista dos documentos fiscais que podem ser usados em modo contingência. Como nem todos os estados da federação
        /// tem contingência definida, Nao estabelecido deve estar presente na lista, pois se usado em contingência, é tratado
        /// no código em C#, tornando obrigatória apenas a principal. Se for utilizada a contingência, então é obrigatório
        /// preenhcer os dados na entidade <see cref="ModoOperacionalSistema"/>.
        /// </summary>
        public List<TiposDocumentoFiscalContingencia> DocumentosFiscaisPermitidos_Contingencia { get; set; }

        /// <summary>Padrão para emissão. Obrigatório que tenha um. Pode ser utilizado para primeira opção, opção selecionada inicialmente.</summary>
        public TiposDocumentoFiscal DocumentoFiscalPadrao { get; set; }

        /// <summary>Indica se a impressão do DANFE NFCe é obrigatória pela SEFAZ.</summary>
        public bool ImpressaoDanfeNFCeObrigatoria { get; set; }

        /// <summary>Indica o valor mínimo para exigência de identificação no modo contingência, no campo do destinatário, exigência de identificação do CPF ou CNPJ.</summary>
        public double ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ { get; set; }

        /// <summary>
        /// Indica se é exigida a identificação do consumidor na emissão de NFCe em modo contingência.
        /// </summary>
        public bool ExigirIdentificacaoConsumidorEmissaoNFCeContingencia { get; set; }

        /// <summary>
        /// Indica o nível de identificação do consumidor da NFCe para emissão no modo de contingência,
        /// quando o valor está acima do limite exigido e não há destinatário informado.
        /// </summary>
        public NivelIdentificacaoConsumidor NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario { get; set; }
    }
}
