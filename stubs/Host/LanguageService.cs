// Working replacement of the host's ResLibrary (string resources): LanguageService and ResObj look
// keys up in the module's string table LocalizedStrings.txt (lines "key=text", read once from the
// application base directory); an unknown key returns the key itself.
using System;
using System.Collections.Generic;
using System.IO;

namespace ResLibrary.ViewModel
{
    public class LanguageService
    {
        private static readonly LanguageService s_Instance = new LanguageService();
        private readonly Dictionary<string, string> m_Texts =
            SoftwarePatterns.KeyValueFile.Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalizedStrings.txt"));

        private LanguageService()
        {
        }

        public static LanguageService Instance
        {
            get { return s_Instance; }
        }

        public string GetLocalizedString(string key)
        {
            string text;
            return m_Texts.TryGetValue(key, out text) ? text : key;
        }
    }
}

namespace ResLibrary
{
    public class ResObj
    {
        private static readonly ResObj s_Instance = new ResObj();

        public static ResObj Instance
        {
            get { return s_Instance; }
        }

        public string GetString(string key)
        {
            return ResLibrary.ViewModel.LanguageService.Instance.GetLocalizedString(key);
        }
    }
}
