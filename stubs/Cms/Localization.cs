/*
 * Stand-in for the CMS host's localization (not served here): a service that asks its providers in
 * turn, and a provider read from the XML language files embedded in assemblies. A file holds
 * <language id="en"> elements; the path of element names below one gives the key, such as
 * "/dalnonix/odp/criterion/instance".
 */
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace EPiServer.Framework.Localization
{
    public abstract class LocalizationProvider
    {
        public abstract string? GetString(string key, CultureInfo culture);
    }

    public abstract class LocalizationService
    {
        /// <summary>
        /// Returns the key itself when no provider has a text for it.
        /// </summary>
        public abstract string GetString(string key);
    }

    public class ProviderBasedLocalizationService : LocalizationService
    {
        private readonly List<LocalizationProvider> _providers = new();

        public void InsertProvider(LocalizationProvider provider) => _providers.Insert(0, provider);

        public override string GetString(string key)
        {
            return _providers.Select(p => p.GetString(key, CultureInfo.CurrentUICulture)).FirstOrDefault(s => s != null) ?? key;
        }
    }
}

namespace EPiServer.Framework.Localization.XmlResources
{
    public class EmbeddedXmlLocalizationProviderInitializer
    {
        public LocalizationProvider GetInitializedProvider(string name, IEnumerable<Assembly> assemblies)
        {
            var documents = assemblies.SelectMany(a => a.GetManifestResourceNames()
                .Where(n => n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                .Select(n =>
                {
                    using var stream = a.GetManifestResourceStream(n)!;
                    return XDocument.Load(stream);
                }));
            return new XmlLocalizationProvider(documents.ToList());
        }
    }

    public class XmlLocalizationProvider : LocalizationProvider
    {
        /// <summary>
        /// Language id, then key, then text.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _texts = new(StringComparer.OrdinalIgnoreCase);

        public XmlLocalizationProvider(IEnumerable<XDocument> documents)
        {
            foreach (var language in documents.SelectMany(d => d.Root!.Elements("language")))
            {
                var id = (string?)language.Attribute("id") ?? "en";
                var texts = _texts.TryGetValue(id, out var found) ? found : _texts[id] = new();
                foreach (var leaf in language.Descendants().Where(e => !e.HasElements))
                {
                    var path = leaf.AncestorsAndSelf().TakeWhile(e => e != language).Reverse().Select(e => e.Name.LocalName);
                    texts["/" + string.Join("/", path)] = leaf.Value;
                }
            }
        }

        /// <summary>
        /// Falls back to English when the culture's language has no text.
        /// </summary>
        public override string? GetString(string key, CultureInfo culture)
        {
            foreach (var id in new[] { culture.TwoLetterISOLanguageName, "en" })
            {
                if (_texts.TryGetValue(id, out var texts) && texts.TryGetValue(key, out var text))
                {
                    return text;
                }
            }
            return null;
        }
    }
}
