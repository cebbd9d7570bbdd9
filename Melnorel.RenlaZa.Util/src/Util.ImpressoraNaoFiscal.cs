using System;
using System.Collections.Generic;
using System.Text;

namespace Melnorel.RenlaZa
{
    public static partial class Util
    {
        /// <summary>
        /// Imagens do texto de rodapé (descrição Beltaro) impresso pela impressora não fiscal: a padrão,
        /// a de cor invertida (impressoras em modo emulador) e a específica da Elgin.
        /// </summary>
        public const string NomeArquivoDescricaoBeltaroRodape = "descricao-beltaro-rodape.bmp";
        public const string NomeArquivoDescricaoBeltaroRodapeCorInvertida = "descricao-beltaro-rodape-cor-invertida.bmp";
        public const string NomeArquivoDescricaoBeltaroRodapeElgin = "descricao-beltaro-rodape-elgin.bmp";

        /// <summary>
        /// Divide o texto em blocos de no máximo tamanhoMaximoBloco caracteres, para os comandos de impressão
        /// que limitam o tamanho do texto. Cada bloco termina, sempre que possível, logo após uma quebra de
        /// linha; não havendo, após o último espaço; senão é cortado no tamanho máximo.
        /// </summary>
        public static List<string> DividirTextoEmBlocosParaImpressaoEmECF(string texto, int tamanhoMaximoBloco)
        {
            List<string> blocos = new List<string>();
            texto = texto ?? string.Empty;

            while (texto.Length > tamanhoMaximoBloco)
            {
                int tamanho = texto.LastIndexOf('\n', tamanhoMaximoBloco - 1) + 1;
                if (tamanho <= 0) tamanho = texto.LastIndexOf(' ', tamanhoMaximoBloco - 1) + 1;
                if (tamanho <= 0) tamanho = tamanhoMaximoBloco;

                blocos.Add(texto.Substring(0, tamanho));
                texto = texto.Substring(tamanho);
            }

            if (texto.Length > 0 || blocos.Count == 0) blocos.Add(texto);

            return blocos;
        }

        /// <summary>
        /// Quebra a chave de acesso do CF-e SAT (o texto entre TagAtivarFormatacaoChaveAcessoSAT e
        /// TagDesativarFormatacaoChaveAcessoSAT) em linhas de até numeroColunas caracteres, cortando entre os
        /// grupos de dígitos. As linhas são unidas por "\r\n" (quebrarLinhaComCRLF) ou por TagQuebraLinha;
        /// removerTagsChaveAcesso retira as tags da chave, deixando só as linhas.
        /// </summary>
        public static string DividirChaveAcessoSAT(string texto, bool quebrarLinhaComCRLF, int numeroColunas, bool removerTagsChaveAcesso)
        {
            if (texto == null || numeroColunas <= 0) return texto;

            string quebraLinha = quebrarLinhaComCRLF ? "\r\n" : TagQuebraLinha;
            StringBuilder resultado = new StringBuilder();
            int posicao = 0;

            while (true)
            {
                int inicio = texto.IndexOf(TagAtivarFormatacaoChaveAcessoSAT, posicao, StringComparison.Ordinal);
                int fim = inicio < 0 ? -1 : texto.IndexOf(TagDesativarFormatacaoChaveAcessoSAT, inicio, StringComparison.Ordinal);
                if (fim < 0) break;

                int inicioChave = inicio + TagAtivarFormatacaoChaveAcessoSAT.Length;
                resultado.Append(texto, posicao, inicio - posicao);

                //Monta as linhas da chave, sem cortar um grupo de dígitos no meio
                List<string> linhas = new List<string>();
                string linha = string.Empty;
                foreach (string grupo in texto.Substring(inicioChave, fim - inicioChave).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    for (string resto = grupo; resto.Length > 0; )
                    {
                        string candidata = linha.Length == 0 ? resto : linha + " " + resto;
                        if (candidata.Length <= numeroColunas) { linha = candidata; resto = string.Empty; }
                        else if (linha.Length > 0) { linhas.Add(linha); linha = string.Empty; }
                        else { linhas.Add(resto.Substring(0, numeroColunas)); resto = resto.Substring(numeroColunas); }
                    }
                }
                if (linha.Length > 0) linhas.Add(linha);

                if (!removerTagsChaveAcesso) resultado.Append(TagAtivarFormatacaoChaveAcessoSAT);
                resultado.Append(string.Join(quebraLinha, linhas));
                if (!removerTagsChaveAcesso) resultado.Append(TagDesativarFormatacaoChaveAcessoSAT);

                posicao = fim + TagDesativarFormatacaoChaveAcessoSAT.Length;
            }

            resultado.Append(texto, posicao, texto.Length - posicao);
            return resultado.ToString();
        }
    }
}
