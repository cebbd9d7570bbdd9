using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Linq;

namespace Melnorel.RenlaZa
{
    public static class ConfigurationTextFileManager
    {
        private static char separatorCharacter = '=';

        /// <summary>
        /// Applies the given section and name values to an INI-style file. Only new or changed
        /// values are written, and the file is left untouched when there is nothing to write. A
        /// missing file is treated as empty.
        /// </summary>
        public static bool UpdateConfiguration(string filePath, List<ConfigurationTextFileParameter> parameters)
        {
            if (Util.IsNullOrEmpty(parameters))
            {
                return true;
            }

            string originalFileContent = string.Empty;
            if (File.Exists(filePath))
            {
                // Reads from a copy of the file in the application folder.
                File.Copy(filePath, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConfigTextFile.tmp"), true);
                originalFileContent = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConfigTextFile.tmp"));
            }
            originalFileContent = originalFileContent.Replace("\r\n", "\n").Replace('\r', '\n');

            //Extrai do arquivo de texto de configuração os parâmetros já existentes, identificados por "seção|||nome do parâmetro" em maiúsculo, para comparar com os parâmetros informados que serão alterados
            //  Somente os parâmetros que ainda não existem no arquivo serão adicionados posteriormente manualmente no final da seção do arquivo.
            string[] originalFileContentLines = originalFileContent.Split('\n');
            Dictionary<string, ConfigurationTextFileParameter> currentFileParameters = new Dictionary<string, ConfigurationTextFileParameter>();
            string currentSection = string.Empty;
            foreach (string fileLine in originalFileContentLines)
            {
                if (fileLine.StartsWith("[") && fileLine.EndsWith("]"))
                {
                    //Nova seção de parâmetros
                    currentSection = fileLine.Substring(1, fileLine.Length - 2);
                }
                else
                {
                    //Extrai o nome e o valor do parâmetro da linha de texto
                    int splitterPos = fileLine.IndexOf(separatorCharacter);
                    // Lines without '=' or starting with it are kept unchanged. A key repeated
                    // within one section keeps its first value, the one read and rewritten.
                    if (splitterPos > 0)
                    {
                        string parameterName = fileLine.Substring(0, splitterPos).Trim();
                        string parameterValue = fileLine.Substring(splitterPos + 1).Trim();
                        string parameterIdentification = currentSection.ToUpper() + "|||" + parameterName.ToUpper();
                        if (!currentFileParameters.ContainsKey(parameterIdentification))
                            currentFileParameters.Add(parameterIdentification, new ConfigurationTextFileParameter(currentSection, parameterName, parameterValue));
                    }
                }
            }

            //Verifica quais parâmetros serão realmente alterados no arquivo de configurações - que são os novos e os que tiverem o valor do parâmetro diferentes
            Dictionary<string, ConfigurationTextFileParameter> parametersToUpdate = new Dictionary<string, ConfigurationTextFileParameter>();
            foreach (ConfigurationTextFileParameter parameter in parameters)
            {
                if (!Util.IsNullOrTrimEmpty(parameter.Name))
                {
                    string parameterSection = (parameter.Section ?? string.Empty).Trim();
                    string parameterName = parameter.Name.Trim();
                    string parameterIdentification = parameterSection.ToUpper() + "|||" + parameterName.ToUpper();
                    if (currentFileParameters.ContainsKey(parameterIdentification))
                    {
                        // Values are compared after trimming, so a difference only in surrounding
                        // spaces does not cause a write.
                        if (currentFileParameters[parameterIdentification].Value.Trim() != parameter.Value.Trim())
                        {
                            //Se o parâmetro já existe no arquivo atual, mas tem outro valor, marca como um parâmetro a ser alterado
                            parametersToUpdate.Add(parameterIdentification, parameter);
                        }
                    }
                    else
                    {
                        //Se o parâmetro não existe no arquivo atual de parâmetros, marca como um parâmetro a ser criado no arquivo
                        parametersToUpdate.Add(parameterIdentification, parameter);
                    }
                }
            }
            if (parametersToUpdate.Count > 0)
            {
                //Se existem parâmetros a serem alterados, gera o novo arquivo de parâmetros
                List<string> fileNewContentLines = new List<string>();
                currentSection = string.Empty;
                foreach (string fileLine in originalFileContentLines)
                {
                    string linhaCriadaArquivo = fileLine;
                    if (fileLine.StartsWith("[") && fileLine.EndsWith("]"))
                    {
                        // When a new section starts, parameters that belong to the section just
                        // ended but do not exist in it yet are appended at its end.
                        insertNewParametersInEndOfSection(currentSection, parametersToUpdate, ref fileNewContentLines);
                        currentSection = fileLine.Substring(1, fileLine.Length - 2);
                    }
                    else
                    {
                        //Extrai o nome e o valor do parâmetro da linha de texto
                        int splitterPos = fileLine.IndexOf(separatorCharacter);
                        if (splitterPos > 0)
                        {
                            string parameterName = fileLine.Substring(0, splitterPos).Trim();
                            string parameterIdentification = currentSection.ToUpper() + "|||" + parameterName.ToUpper();
                            if (parametersToUpdate.ContainsKey(parameterIdentification))
                            {
                                linhaCriadaArquivo = parametersToUpdate[parameterIdentification].Name + " = " + parametersToUpdate[parameterIdentification].Value;
                                parametersToUpdate.Remove(parameterIdentification);
                            }
                        }
                    }
                    fileNewContentLines.Add(linhaCriadaArquivo);
                }
                // Then the last section gets its pending parameters, and whatever is left goes
                // into new sections at the end of the file.
                insertNewParametersInEndOfSection(currentSection, parametersToUpdate, ref fileNewContentLines);
                insertNewParametersInEndOfFile(parametersToUpdate, ref fileNewContentLines);

                //Escreve o novo conteúdo do arquivo de configuração
                File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConfigTextFile.new"), fileNewContentLines);
                // The new text is written to a temporary file before it is copied over the target.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConfigTextFile.new"), filePath, true);
                File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConfigTextFile.new"));
            }

            return true;
        }

        private static void insertNewParametersInEndOfSection(string section, Dictionary<string, ConfigurationTextFileParameter> parametersToUpdate, ref List<string> fileNewContentLines)
        {
            if (Util.IsNullOrEmpty(parametersToUpdate))
            {
                return;
            }
            List<string> parametersUsedKeys = new List<string>();
            foreach (KeyValuePair<string, ConfigurationTextFileParameter> parameterToInclude in parametersToUpdate)
            {
                // Section names are compared without regard to case. A null section matches the
                // lines that come before the first header.
                if ((parameterToInclude.Value.Section ?? string.Empty).ToUpper() == section.ToUpper())
                {
                    string parameterText = parameterToInclude.Value.Name + " = " + parameterToInclude.Value.Value;
                    fileNewContentLines.Add(parameterText);
                    parametersUsedKeys.Add(parameterToInclude.Key);
                }
            }
            foreach (string key in parametersUsedKeys)
            {
                parametersToUpdate.Remove(key);
            }
        }

        private static void insertNewParametersInEndOfFile(Dictionary<string, ConfigurationTextFileParameter> parametersToUpdate, ref List<string> fileNewContentLines)
        {
            if (Util.IsNullOrEmpty(parametersToUpdate))
            {
                return;
            }
            // Grouping by section means each new section header is written only once.
            List<ConfigurationTextFileParameter> orderedParameters = parametersToUpdate.Values.OrderBy(p => p.Section).ToList();
            string section = null;
            foreach (ConfigurationTextFileParameter parameterToInclude in orderedParameters)
            {
                if (section == null || section != parameterToInclude.Section)
                {
                    fileNewContentLines.Add("[" + parameterToInclude.Section + "]");
                    section = parameterToInclude.Section;
                }
                string parameterText = parameterToInclude.Name + " = " + parameterToInclude.Value;
                fileNewContentLines.Add(parameterText);
            }
        }
    }
}
