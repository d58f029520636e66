/*
 * The page model that the admin Metadata action reads properties from: a rich-text body with
 * export settings, and a teaser image given both as a URL and as a content reference.
 */
using System.ComponentModel.DataAnnotations;
using CymeVex.PlugIns.Episerver.Property;
using EPiServer;

namespace Example.Models;

/// <summary>A page type whose properties use the CymeVex editors.</summary>
public class ArticlePage
{
    [CymevexConfiguration(ExportWidgetEnabled = WidgetStatus.Enabled, UseExportUrlOnly = true, QueryParameters = "crop=false")]
    public XhtmlString MainBody { get; set; }

    [UIHint("image")]
    public Url TeaserImageUrl { get; set; }

    [UIHint("image")]
    public ContentReference TeaserImage { get; set; }
}
