/*
 * At startup, adds a localization provider built from XML resources embedded in this assembly to
 * the CMS localization service. If the registered LocalizationService is not provider-based, no
 * provider is added.
 */
using System.Reflection;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Localization.XmlResources;
using Dalnonix.Cms.Odp.Compatibility;

namespace Dalnonix.Cms.Odp.Initialization;

[InitializableModule]
[ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
public class OdpLocalizationInitializer : IInitializableModule
{
    private const string ProviderName = "OdpLocalizationProvider";

    public void Initialize(InitializationEngine context)
    {
        if (CmsCompat.GetOdpService(context, typeof(LocalizationService)) is not ProviderBasedLocalizationService localizationService)
        {
            return;
        }

        // Only the executing assembly is scanned, so XML resources embedded in any other assembly
        // are not loaded by this provider.
        var provider = new EmbeddedXmlLocalizationProviderInitializer()
            .GetInitializedProvider(ProviderName, [Assembly.GetExecutingAssembly()]);
        localizationService.InsertProvider(provider);
    }

    public void Uninitialize(InitializationEngine context)
    {

    }
}
