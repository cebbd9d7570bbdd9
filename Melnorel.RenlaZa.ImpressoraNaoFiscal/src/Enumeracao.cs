/*
 * Text alignment values 0 to 2, plus bit-flag text styles that can be combined, where Normal means
 * no flags.
 */
using System;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal
{
    enum Alinhamento {
		 Esquerda = 0, 
		 Centro = 1,
		 Direita = 2
     }

	[Flags] 
	enum TipoLetra {
		Normal = 0,		
		Negrito = 2,
		Sublinhado = 4,
		BracoPretoInvertido = 8,
		Comprimido = 16,
		Expandido = 32
	}
}
