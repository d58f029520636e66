using CymeVex.PlugIns.Episerver.Interfaces;
using EPiServer.Framework.DataAnnotations;

namespace Example.Models;

/// <summary>The site's media type for imported images, with the properties that MetadataConfiguration maps.</summary>
[MediaDescriptor(ExtensionString = "jpg,jpeg,jpe,gif,bmp,png")]
public class ImageFile : MediaData, ICymeVexMedia
{
    public string CymeVexUrl { get; set; }
    public DateTime CymeVexModifiedDate { get; set; }
    public IList<string> Keywords { get; set; }
    public IList<string> Photographers { get; set; }
    public string Copyright { get; set; }
    public string Description { get; set; }
}
