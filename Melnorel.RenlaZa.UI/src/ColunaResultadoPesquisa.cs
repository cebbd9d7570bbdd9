/*
 * Holds the settings of one search result column as plain settable properties, filled through a
 * chain of constructors that all end in the nine-argument one.
 */
using Melnorel.RenlaZa.Data.Enum;
using System.Windows;

namespace Melnorel.RenlaZa.UI
{
    public class ColunaResultadoPesquisa
    {
        /// <summary>
        /// Leaves every property at its type default, so CasasDecimais is 0 here, not the -1 the
        /// other constructors pass.
        /// </summary>
        public ColunaResultadoPesquisa()
        {
        }

        /// <summary>
        /// Builds a searchable, visible, left-aligned string column with no format and -1 decimal
        /// places.
        /// </summary>
        public ColunaResultadoPesquisa(string nomeFisico, string descricao, double largura) : this(nomeFisico, descricao, largura, TiposCampoPesquisa.String, null, true, true, HorizontalAlignment.Left, -1)
        {
        }

        public ColunaResultadoPesquisa(string nomeFisico, string descricao, double largura, TiposCampoPesquisa tipo, string formato = null, bool pesquisa = true, bool exibirNaLista = true, HorizontalAlignment alinhamento = HorizontalAlignment.Left) :
            this(nomeFisico, descricao, largura, tipo, formato, pesquisa, exibirNaLista, alinhamento, -1)
        {
        }

        /// <summary>
        /// The single width argument goes only to LarguraMinima; no constructor sets LarguraMaxima.
        /// </summary>
        public ColunaResultadoPesquisa(string nomeFisico, string descricao, double largura, TiposCampoPesquisa tipo, string formato, bool pesquisa, bool exibirNaLista, HorizontalAlignment alinhamento, int casasDecimais)
        {
            NomeFisico = nomeFisico;
            Descricao = descricao;
            LarguraMinima = largura;
            CasasDecimais = casasDecimais;
            Tipo = tipo;
            Formato = formato;
            Pesquisa = pesquisa;
            ExibirNaLista = exibirNaLista;
            Alinhamento = alinhamento;
        }

        public string Formato
        {
            get;
            set;
        }

        public bool Pesquisa
        {
            get;
            set;
        }

        public bool ExibirNaLista
        {
            get;
            set;
        }

        public HorizontalAlignment Alinhamento
        {
            get;
            set;
        }

        public string NomeFisico
        {
            get;
            set;
        }

        public string Descricao
        {
            get;
            set;
        }

        public int CasasDecimais
        {
            get;
            set;
        }

        public TiposCampoPesquisa Tipo
        {
            get;
            set;
        }

        public double LarguraMinima
        {
            get;
            set;
        }

        /// <summary>
        /// Stays 0 unless a caller assigns it after construction, since every constructor leaves it
        /// alone.
        /// </summary>
        public double LarguraMaxima
        {
            get;
            set;
        }
    }
}
