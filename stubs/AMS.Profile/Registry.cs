// Stand-in for AMS.Profile.Registry (not served by any package registry). The Windows registry is a host facility;
// this stand-in keeps the profile's keys in an INI file of the user's local application data folder
// (AMS.Profile.Registry/<root key>_<sub key>.ini), one INI section per registry sub key, so values written by
// one run are read by the next, as they would be from the registry.
using System.IO;
using Microsoft.Win32;

namespace AMS.Profile
{
    public class Registry : Profile
    {
        public Registry(RegistryKey rootKey, string subKeyName)
            : base(Arquivo(rootKey, subKeyName))
        {
        }

        private static string Arquivo(RegistryKey rootKey, string subKeyName)
        {
            string nome = (rootKey == null ? "HKEY_CURRENT_USER" : rootKey.Name) + "_" + subKeyName;
            foreach (char invalido in Path.GetInvalidFileNameChars())
                nome = nome.Replace(invalido, '_');
            nome = nome.Replace('\\', '_').Replace('/', '_');
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "AMS.Profile.Registry", nome + ".ini");
        }
    }
}
