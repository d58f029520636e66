/*
 * Produces the img markup that is inserted into the TinyMCE editor for CymeVex images. One
 * overload loads the content by reference and accepts only ICymeVexMedia items, using their
 * preview URL and Description. The other wraps an export URL directly with an empty alt. Both emit
 * single-quoted attributes with the class cymevex-img.
 */
using System;
using System.Web;
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using CymeVex.PlugIns.Episerver.Interfaces;

namespace CymeVex.PlugIns.Episerver.Tinymce
{
    [ServiceConfiguration(ServiceType = typeof(ICymeVexTinyMceTemplateResolver))]
    public class CymeVexTinyMceTemplateResolver : ICymeVexTinyMceTemplateResolver
    {
        private readonly IContentRepository _contentRepository;
        private readonly UrlResolver _urlResolver;
        private readonly TemplateResolver _templateResolver;

        public CymeVexTinyMceTemplateResolver(IContentRepository contentRepository,
                                               UrlResolver urlResolver,
                                               TemplateResolver templateResolver)
        {
            _contentRepository = contentRepository;
            _urlResolver = urlResolver;
            _templateResolver = templateResolver;
        }

        /// <summary>
        /// Builds an img tag for an ICymeVexMedia item. The Description property becomes the alt
        /// text, and both attributes are HTML-encoded.
        /// </summary>
        public string GetHtml(ContentReference contentReference, string insertingToContentReference = null)
        {
            IContent image = _contentRepository.Get<IContent>(contentReference);
            if (!string.IsNullOrEmpty(insertingToContentReference))
            {
                new ContentReference(int.Parse(insertingToContentReference.Split('_')[0]));
            }

            if (image is ICymeVexMedia)
            {
                // A missing Description property gives an empty alt. A null value is also turned
                // into an empty string by the encode call below.
                var alt = image.Property["Description"] != null ? image.Property["Description"].Value : "";
                // PreviewUrl resolves the item's URL through the injected URL and template
                // resolvers.
                var src = image.PreviewUrl(_urlResolver, _templateResolver);
                return string.Format("<img src='{0}' class='cymevex-img' alt='{1}'/>",
                    HttpUtility.HtmlEncode(src),
                    HttpUtility.HtmlEncode(alt?.ToString() ?? string.Empty));
            }

            // Other content types get this plain text back instead of markup.
            return "Content type not valid";
        }

        public string GetHtml(string exportUrl, string insertingToContentReference = null)
        {
            if (!string.IsNullOrEmpty(insertingToContentReference))
            {
                new ContentReference(int.Parse(insertingToContentReference.Split('_')[0]));
            }

            // The export URL is HTML-encoded, and the alt text is always empty in this overload.
            return "<img src='" + HttpUtility.HtmlEncode(exportUrl) + "' class='cymevex-img' alt=''/>";
        }
    }
}
