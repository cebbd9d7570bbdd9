/*
 * Holds process-wide settings: Carregar sets the extra-logging flag and copies it to Util, while
 * the INI and registry profiles are built lazily on first use. Replication connections come from
 * the entry names of one INI section, each name also keying its hex-encoded encrypted password in
 * a second section.
 */
using AMS.Profile;
using Melnorel.RenlaZa.DAO;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa.PDVQueuePublisher {

    public static class Parametros {
        private static AMS.Profile.Ini iniProfile;
        private static AMS.Profile.Registry registryProfile;

        public static bool ModoDesenvolvimento { get; set; }
        public static bool GerarLogsAdicionais { get; set; }

        public static void Carregar() {
            // On when HabilitarLog reads true in any case after trimming, or when either marker
            // file exists; a missing setting counts as empty.
            GerarLogsAdicionais = (ConfigurationManager.AppSettings["HabilitarLog"] ?? string.Empty).Trim().ToLower() == "true" || File.Exists(Path.Combine(Util.PastaExecutavel, "Log.cfg")) || File.Exists(Path.Combine(Util.PastaExecutavel, "Log.cfg.txt"));
            Util.GerarLogsAdicionais = GerarLogsAdicionais;
            ModoDesenvolvimento = true;
        }

        public static AMS.Profile.Ini IniProfile {
            get {
                if (iniProfile == null) criarProfiles();
                return iniProfile;
            }
        }

        /// <summary>
        /// Always returns a new list; a null entry list from the profile yields an empty one.
        /// </summary>
        public static void ObterConfiguracoesBancoDados(out List<ConexaoBancoDados> listaConexoes) {

            // se ainda não carregou os profiles, carrega
            criarProfiles();

            listaConexoes = new List<ConexaoBancoDados>();

            // carregar as chaves de configuração dos bancos de dados
            IEnumerable<string> chaves = IniProfile.GetEntryNames("BANCODADOS_REPLICADOR") ?? new string[] { };

            var criptografia = new Criptografia();

            // Each password is hex text turned into characters by HEXtoASCII, then decrypted with
            // the shared data key.
            listaConexoes.AddRange(chaves.AsEnumerable().Select(s => new ConexaoBancoDados() {
                Apelido = s,
                DadosConexao = IniProfile.GetValue("BANCODADOS_REPLICADOR", s, string.Empty),
                Senha = criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, criptografia.HEXtoASCII(IniProfile.GetValue("BD_REPLICADOR_SENHAS", s, string.Empty)))
            }));
        }

        private static string AppPath = null;

        private static void criarProfiles() {
            if (Util.IsNullOrTrimEmpty(AppPath)) configurarPaths();

            // Creates the Config folder so the INI file below has a directory.
            if (!Directory.Exists(Path.Combine(AppPath, @"..\Config")))
                Directory.CreateDirectory(Path.Combine(AppPath, @"..\Config"));

            // Null checks keep repeated calls on the same instances.
            if (iniProfile == null) iniProfile = new AMS.Profile.Ini(Path.Combine(AppPath, @"..\config\cfwin.ini"));
            if (registryProfile == null) registryProfile = new AMS.Profile.Registry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Melnorel\CFWIN");
        }

        private static void configurarPaths() {
            AppPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            // Falls back to a fixed install folder when the domain reports no base directory.
            if (string.IsNullOrEmpty(AppPath)) AppPath = @"c:\CFWin\Bin";
        }
    }
}
