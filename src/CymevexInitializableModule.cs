/*
 * Registers the CymeVex editor descriptors with the CMS metadata handler registry at startup,
 * after the web initialization module. A commerce descriptor for string properties with the
 * "commercemedia" UI hint is added unless commerce settings exist and opt out. URL and
 * content-reference descriptors for the "image" hint are added only when CMS settings exist and
 * EnableOnAllImages is set.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ObjectEditing;
using CymeVex.PlugIns.Episerver.Interfaces;
using CymeVex.PlugIns.Episerver.Property;

namespace CymeVex.PlugIns.Episerver
{
    [InitializableModule]
    [ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
    public class CymevexInitializableModule : IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
            // TryGetExistingInstance leaves each variable null when that settings service is not
            // registered, and the checks below rely on that.
            ServiceLocator.Current.TryGetExistingInstance(out ICymeVexCommerceSettings cymeVexCommerceSettings);
            ServiceLocator.Current.TryGetExistingInstance(out ICymeVexSettings cymevexSettings);

            var metaDataHandlerRegistry = ServiceLocator.Current.GetInstance<MetadataHandlerRegistry>();

            // A missing commerce settings service counts as "not prevented", so the commerce
            // editor is registered by default.
            if (cymeVexCommerceSettings == null || (cymeVexCommerceSettings != null && !cymeVexCommerceSettings.PreventCommerceEditorIntegration))
            {

                // Commerce
                metaDataHandlerRegistry.RegisterMetadataHandler(typeof(string),
                                                          new CymeVexImageUrlEditorDescriptor(),
                                                          "commercemedia",
                                                          EPiServer.Shell.ObjectEditing.EditorDescriptors.EditorDescriptorBehavior.PlaceLast);
            }
            
            // Unlike the commerce check, a missing CMS settings service turns this registration
            // off.
            if (cymevexSettings != null && cymevexSettings.EnableOnAllImages)
            {
                // Regular CMS
                metaDataHandlerRegistry.RegisterMetadataHandler(typeof(Url),
                                                          new CymeVexImageUrlEditorDescriptor(),
                                                          "image",
                                                          EPiServer.Shell.ObjectEditing.EditorDescriptors.EditorDescriptorBehavior.PlaceLast);
            
                metaDataHandlerRegistry.RegisterMetadataHandler(typeof(ContentReference),
                                                          new CymeVexImageContentReferenceEditorDescriptor(),
                                                          "image",
                                                          EPiServer.Shell.ObjectEditing.EditorDescriptors.EditorDescriptorBehavior.PlaceLast);
            }

        }

        /// <summary>
        /// Nothing is undone here; the registrations made in Initialize stay in place.
        /// </summary>
        public void Uninitialize(InitializationEngine context)
        {

        }

    }
}
