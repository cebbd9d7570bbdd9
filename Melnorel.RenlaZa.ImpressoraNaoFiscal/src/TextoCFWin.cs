using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal
{
    /// <summary>
    /// Tipos de trecho de um texto de impressão, na ordem em que devem ser enviados à impressora.
    /// </summary>
    enum TiposTrechoImpressao
    {
        Texto,
        QRCode,
        CodeBar128,
        SaltoLinhas,
        CorteParcial,
        CorteTotal,
        Logotipo,
        Imagem
    }

    /// <summary>
    /// Um trecho do texto de impressão: texto com sua formatação e alinhamento, ou um comando (código de
    /// barras, QRCode, salto de linhas, corte, logotipo, imagem) com seu conteúdo.
    /// </summary>
    class TrechoImpressao
    {
        public TiposTrechoImpressao Tipo { get; set; }
        public string Conteudo { get; set; }
        public TipoLetra Letra { get; set; }
        public Alinhamento Alinhamento { get; set; }
    }

    /// <summary>
    /// Interpreta as tags de formatação do CFWin (Util.Tag*) para as impressoras cujas bibliotecas recebem
    /// cada formatação e comando por uma função própria (Bematech, Elgin, Epson).
    /// </summary>
    static class TextoCFWin
    {
        private static readonly Dictionary<string, TipoLetra> tagsAtivarLetra = new Dictionary<string, TipoLetra>
        {
            { Util.TagAtivarFormatacaoNegrito, TipoLetra.Negrito },
            { Util.TagAtivarFormatacaoComprimido, TipoLetra.Comprimido },
            { Util.TagAtivarFormatacaoExpandido, TipoLetra.Expandido },
            { Util.TagAtivarFormatacaoSublinhado, TipoLetra.Sublinhado },
            { Util.TagAtivarFormatacaoItalico, TipoLetra.Normal } //Itálico não é suportado
        };

        private static readonly Dictionary<string, TipoLetra> tagsDesativarLetra = new Dictionary<string, TipoLetra>
        {
            { Util.TagDesativarFormatacaoNegrito, TipoLetra.Negrito },
            { Util.TagDesativarFormatacaoComprimido, TipoLetra.Comprimido },
            { Util.TagDesativarFormatacaoExpandido, TipoLetra.Expandido },
            { Util.TagDesativarFormatacaoSublinhado, TipoLetra.Sublinhado },
            { Util.TagDesativarFormatacaoItalico, TipoLetra.Normal }
        };

        private static readonly Dictionary<string, KeyValuePair<string, TiposTrechoImpressao>> tagsComando = new Dictionary<string, KeyValuePair<string, TiposTrechoImpressao>>
        {
            { Util.TagAtivarFormatacaoQRCode, new KeyValuePair<string, TiposTrechoImpressao>(Util.TagDesativarFormatacaoQRCode, TiposTrechoImpressao.QRCode) },
            { Util.TagAtivarFormatacaoCodeBar128, new KeyValuePair<string, TiposTrechoImpressao>(Util.TagDesativarFormatacaoCodeBar128, TiposTrechoImpressao.CodeBar128) },
            { Util.TagAtivarSaltoLinhas, new KeyValuePair<string, TiposTrechoImpressao>(Util.TagDesativarSaltoLinhas, TiposTrechoImpressao.SaltoLinhas) },
            { Util.TagAtivarImpressaoLogotipo, new KeyValuePair<string, TiposTrechoImpressao>(Util.TagDesativarImpressaoLogotipo, TiposTrechoImpressao.Logotipo) },
            { Util.TagAtivarImpressaoImagem, new KeyValuePair<string, TiposTrechoImpressao>(Util.TagDesativarImpressaoImagem, TiposTrechoImpressao.Imagem) },
            { Util.TagAcionarGuilhotinaCorteParcial, new KeyValuePair<string, TiposTrechoImpressao>(null, TiposTrechoImpressao.CorteParcial) },
            { Util.TagAcionarGuilhotinaCorteTotal, new KeyValuePair<string, TiposTrechoImpressao>(null, TiposTrechoImpressao.CorteTotal) }
        };

        /// <summary>
        /// Divide o texto em trechos. A chave de acesso do SAT é quebrada nas colunas e impressa comprimida e
        /// em negrito; as quebras de linha (CR, LF, TagQuebraLinha) viram "\n" no texto.
        /// </summary>
        internal static List<TrechoImpressao> Interpretar(string texto, int numeroColunas)
        {
            texto = Util.DividirChaveAcessoSAT(texto ?? string.Empty, false, numeroColunas, false);
            texto = texto.Replace(Util.TagAtivarFormatacaoChaveAcessoSAT, Util.TagAtivarFormatacaoComprimido + Util.TagAtivarFormatacaoNegrito);
            texto = texto.Replace(Util.TagDesativarFormatacaoChaveAcessoSAT, Util.TagDesativarFormatacaoNegrito + Util.TagDesativarFormatacaoComprimido);
            texto = texto.Replace(Util.TagQuebraLinha, "\n").Replace("\r\n", "\n").Replace('\r', '\n');

            List<string> tags = new List<string>(tagsAtivarLetra.Keys);
            tags.AddRange(tagsDesativarLetra.Keys);
            tags.AddRange(tagsComando.Keys);
            tags.Add(Util.TagAtivarCentralizacaoTexto);
            tags.Add(Util.TagDesativarCentralizacaoTexto);

            List<TrechoImpressao> trechos = new List<TrechoImpressao>();
            TipoLetra letra = TipoLetra.Normal;
            Alinhamento alinhamento = Alinhamento.Esquerda;
            int posicao = 0;

            while (true)
            {
                //Procura a próxima tag (a mais longa, quando duas começam na mesma posição)
                string tag = null;
                int inicioTag = texto.Length;
                foreach (string t in tags)
                {
                    int i = texto.IndexOf(t, posicao, StringComparison.Ordinal);
                    if (i >= 0 && (i < inicioTag || (i == inicioTag && t.Length > tag.Length))) { inicioTag = i; tag = t; }
                }

                //Toda tag encerra o texto anterior a ela, com a formatação que valia até ali
                if (inicioTag > posicao) trechos.Add(new TrechoImpressao() { Tipo = TiposTrechoImpressao.Texto, Conteudo = texto.Substring(posicao, inicioTag - posicao), Letra = letra, Alinhamento = alinhamento });
                if (tag == null) break;
                posicao = inicioTag + tag.Length;

                if (tag == Util.TagAtivarCentralizacaoTexto) alinhamento = Alinhamento.Centro;
                else if (tag == Util.TagDesativarCentralizacaoTexto) alinhamento = Alinhamento.Esquerda;
                else if (tagsAtivarLetra.ContainsKey(tag)) letra |= tagsAtivarLetra[tag];
                else if (tagsDesativarLetra.ContainsKey(tag)) letra &= ~tagsDesativarLetra[tag];
                else
                {
                    //Comando: o conteúdo vai até a tag de fechamento (os cortes não têm conteúdo)
                    KeyValuePair<string, TiposTrechoImpressao> comando = tagsComando[tag];
                    string conteudo = null;
                    if (comando.Key != null)
                    {
                        int fim = texto.IndexOf(comando.Key, posicao, StringComparison.Ordinal);
                        if (fim < 0) fim = texto.Length;
                        conteudo = texto.Substring(posicao, fim - posicao);
                        posicao = Math.Min(texto.Length, fim + comando.Key.Length);
                    }
                    trechos.Add(new TrechoImpressao() { Tipo = comando.Value, Conteudo = conteudo, Letra = letra, Alinhamento = alinhamento });
                }
            }

            return trechos;
        }
    }
}
