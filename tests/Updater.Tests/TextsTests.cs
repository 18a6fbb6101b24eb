/*
 * Checks that gTextManager loads the texts file shipped in the test output's Data/Launcher folder,
 * picking the language from a current-user registry value, and that Get returns an empty string
 * for ids that have no text.
 */
using System;
using System.IO;
using Launcher;
using Microsoft.Win32;
using Xunit;

// gTextManager es estático y ServiceLauncher lo lee mientras descarga.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests
{
    public class TextsTests
    {
        // La clave que abre gTextManager.
        private const string ConfigKey = @"SOFTWARE\Webzen\Mu2\Config";

        /// <summary>
        /// Sets or removes LangSelection, loads the texts and returns text 71. The finally block
        /// then removes the value again, so later tests never see a leftover language.
        /// </summary>
        private static string LoadTitle(string lang)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConfigKey))
            {
                if (lang == null)
                    key.DeleteValue("LangSelection", false);
                else
                    key.SetValue("LangSelection", lang);
            }
            try
            {
                gTextManager.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Launcher", "texts.txt"));
                return gTextManager.Get(71);
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConfigKey))
                    key.DeleteValue("LangSelection", false);
            }
        }

        [Fact]
        public void LoadsTheShippedTextsInTheLanguageOfTheRegistry()
        {
            Assert.Equal("Atualizador", LoadTitle("Por"));
            Assert.Equal("Actualizador", LoadTitle("Spn"));
            // With no LangSelection value, the English text is used.
            Assert.Equal("Updater", LoadTitle(null));

            Assert.Equal("", gTextManager.Get(-1));
            // The shipped file holds text 80 but not 81. Both -1 and 81 give an empty string
            // instead of throwing.
            Assert.NotEqual("", gTextManager.Get(80));
            Assert.Equal("", gTextManager.Get(81));
        }
    }
}
