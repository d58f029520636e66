/*
 * Builds editor HTML from a content reference or an export URL, optionally given the host content
 * being edited.
 */
namespace CymeVex.PlugIns.Episerver.Tinymce;

public interface ICymeVexTinyMceTemplateResolver
{
    string GetHtml(ContentReference contentReference, string insertingToContentReference = null);
    string GetHtml(string exporturl, string insertingToContentReference = null);
}
