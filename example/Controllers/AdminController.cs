/*
 * Serves two admin actions that need a signed-in user. Job picks the first engine-scanned type
 * whose scheduled plug-in display name equals the name given, builds it from the service locator
 * and returns the text of its Execute. Metadata finds a public ArticlePage property by name and
 * returns its editor class and configuration as JSON.
 */
using System.Reflection;
using System.Web.Mvc;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ObjectEditing;
using Example.Models;

namespace Example.Controllers;

/// <summary>What the CMS admin and edit UI would do: run a scheduled job, show a property's editor metadata.</summary>
[Authorize]
public class AdminController : Controller
{
    public ActionResult Job(string name)
    {
        var jobType = Global.Engine.Types.FirstOrDefault(t => t.GetCustomAttribute<ScheduledPlugInAttribute>()?.DisplayName == name);
        if (jobType == null) return HttpNotFound("No scheduled job named " + name);
        return Content(((ScheduledJobBase)ServiceLocator.Current.GetInstance(jobType)).Execute());
    }

    public ActionResult Metadata(string property)
    {
        var propertyInfo = typeof(ArticlePage).GetProperty(property);
        if (propertyInfo == null) return HttpNotFound("No property named " + property);
        var metadata = ServiceLocator.Current.GetInstance<MetadataHandlerRegistry>().CreateMetadata(propertyInfo);
        // AllowGet is needed because MVC's Json result refuses GET requests by default.
        return Json(new { metadata.ClientEditingClass, metadata.EditorConfiguration }, JsonRequestBehavior.AllowGet);
    }
}
