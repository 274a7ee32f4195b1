using CyviRel.Web.Resources;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Hosting;

namespace CyviRel.Web.Service
{
    public class I18n
    {


        /// <summary>
        /// Readers share the lock; only creating a missing culture takes the write lock.
        /// </summary>
        private static ReaderWriterLockSlim m_resourceLock = new ReaderWriterLockSlim();

        private static System.Collections.Generic.Dictionary<string, LocalizedResources> m_localizedResources = new System.Collections.Generic.Dictionary<string, LocalizedResources>();

        public static string MFVersion { get; set; }

        /// <summary>
        /// Gets i18n object based on current locale
        /// </summary>
        public static LocalizedResources GetTranslations()
        {
            return GetTranslations(System.Globalization.CultureInfo.CurrentUICulture.Name);
        }

        /// <summary>
        /// Gets i18n object based on a selected locale
        /// </summary>
        public static LocalizedResources GetTranslations(string uiCulture)
        {
            LocalizedResources result = null;
            // Read lock.
            string uiCultureName = uiCulture;
            m_resourceLock.EnterReadLock();
            try
            {
                m_localizedResources.TryGetValue(uiCultureName, out result);
            }
            finally
            {
                m_resourceLock.ExitReadLock();
            }

            // Super rare situation: Another thread has already
            // been updating the same culture at the same time.
            if (result == null)
            {

                // Write lock.
                m_resourceLock.EnterWriteLock();
                // Another thread may add the culture between leaving the read lock and entering
                // the write lock. The re-check keeps Add from throwing on a duplicate key.
                try
                {
                    // Check value again.
                    if (!m_localizedResources.TryGetValue(uiCultureName, out result))
                    {
                        // Runs under the write lock, so each culture is built once while all
                        // readers wait. Any culture name queried, including unknown ones from
                        // request headers, gets a cached entry.
                        result = Resources.I18n.CreateTranslations(uiCultureName);
                        m_localizedResources.Add(uiCultureName, result);
                    }
                }
                finally
                {
                    m_resourceLock.ExitWriteLock();
                }
            }

            return result;
        }

        /// <summary>
        /// Wrapper method for the I18n object for A17 and others that don't need the args
        /// </summary>
        public static string GetString(string path)
        {
            return GetTranslations().GetString(path);
        }

        // A17 expects a I18n.GetString to accept parameters
        public static string GetString(string path, params object[] args)
        {
            // Throws FormatException if the translation has more placeholders than args.
            return string.Format(GetString(path), args);
        }

        public static bool IsTranslatedUICulture(string uiCulture)
        {
            return GetTranslations(uiCulture).Translated;
        }

        /// <param name="userLanguages">user languages like "fi;q=0.9"</param>
        public static void SetCurrentUICulture(string[] userLanguages)
        {
            // A null list leaves both thread cultures unchanged.
            if (userLanguages == null)
            {
                // GARTANO always send languages - but the requests from other applications might not
                return;
            }

            var userLanguagesFixed = new System.Collections.Generic.List<UserLanguage>();
            foreach (var item in userLanguages)
            {
                // For example, "fi-FI;q=0.8" becomes ["fi-FI", "q=0.8"].
                var languageParts = item.Trim().Split(new[] { @";" }, StringSplitOptions.None);

                var locale = languageParts[0];
                locale = locale.Trim();

                if (locale == @"*")
                    // this is not a valid locale for us
                    continue;

                var language = new UserLanguage { Locale = locale };
                language.Quality = ParseQuality(languageParts);
                userLanguagesFixed.Add(language);
            }


            // The UI culture is the highest-quality language that has translations.
            // OrderByDescending is stable, so ties keep header order. For example, "fi;q=0.9","en"
            // tries en first.
            var uiCulture = userLanguagesFixed
                    .OrderByDescending((language) => language.Quality)
                    .FirstOrDefault((language) => IsTranslatedUICulture(language.Locale));

            if (uiCulture != null)
            {
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                try
                {
                    // useUserOverride: false ignores the machine's user-customised settings for
                    // that culture.
                    culture = new System.Globalization.CultureInfo(uiCulture.Locale, useUserOverride: false);
                }
                catch (System.Globalization.CultureNotFoundException)
                {
                    // Without a '-', the culture stays current. If the main language is also
                    // unknown, the exception propagates.
                    if (uiCulture.Locale.Contains("-"))
                    {
                        // Check fallback to main language spec. i.e has'fi-FI' - continue with 'fi'

                        culture = new System.Globalization.CultureInfo(uiCulture.Locale.Substring(0, uiCulture.Locale.IndexOf("-", StringComparison.InvariantCulture)), useUserOverride: false);
                    }
                }

                // Changes only when a translated match exists.
                Thread.CurrentThread.CurrentUICulture = culture;

            }

            // CurrentCulture determines how numbers, dates and currencies are formatted

            var cultureMatch = userLanguagesFixed
                    .OrderByDescending((language) => language.Quality)
                    .FirstOrDefault();

            if (cultureMatch != null)
            {
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                try
                {
                    culture = new System.Globalization.CultureInfo(cultureMatch.Locale, useUserOverride: false);
                }
                catch (System.Globalization.CultureNotFoundException)
                {
                    if (cultureMatch.Locale.Contains("-"))
                    {
                        // Check fallback to main language spec. i.e has'fi-FI' - continue with 'fi'

                        culture = new System.Globalization.CultureInfo(cultureMatch.Locale.Substring(0, cultureMatch.Locale.IndexOf("-", StringComparison.InvariantCulture)), useUserOverride: false);
                    }
                }

                Thread.CurrentThread.CurrentCulture = culture;

            }
        }

        private static double ParseQuality(string[] languageParts)
        {
            // A missing or non-"q" parameter means quality 1.
            double quality = 1;
            // We have quality (like 'q=0.5'), parse it
            if (languageParts.Length > 1)
            {
                var qualityPieces = languageParts[1];
                qualityPieces = qualityPieces.Trim();
                var partsByEquals = qualityPieces.Split(new[] { "=" }, StringSplitOptions.None);
                var qualityIndicator = partsByEquals[0];
                qualityIndicator = qualityIndicator.Trim();
                if (qualityIndicator == "q" && partsByEquals.Length > 1)
                {
                    // The invariant culture makes "0.5" parse whatever the current culture is. A
                    // malformed value like "q=abc" throws FormatException.
                    quality = Double.Parse(partsByEquals[1], System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            return quality;
        }



        private class UserLanguage
        {
            public string Locale { get; set; }
            public double Quality { get; set; }
        }
    }
}
