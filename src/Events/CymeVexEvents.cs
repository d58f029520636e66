using System;
using EPiServer.ServiceLocation;

namespace CymeVex.PlugIns.Episerver.Events
{
    /// <summary>
    /// One shared instance: site code adds handlers to the events, and the add-on raises them by name.
    /// </summary>
    [ServiceConfiguration(Lifecycle = ServiceInstanceScope.Singleton)]
    public class CymeVexEvents
    {
        public const string ImageDownloadingEvent = "ImageDownloading";
        public const string ImageDownloadedEvent = "ImageDownloaded";
        public const string ImageDeletedEvent = "ImageDeleted";

        public event EventHandler<CymeVexImageEventArgs> ImageDownloading;
        public event EventHandler<CymeVexImageEventArgs> ImageDownloaded;
        public event EventHandler<CymeVexImageEventArgs> ImageDeleted;

        /// <summary>
        /// Runs the handlers of the named event; false when one of them set CancelAction.
        /// </summary>
        public bool RaiseCymeVexEvent(string eventName, object sender, CymeVexImageEventArgs args)
        {
            var handler = eventName switch
            {
                ImageDownloadingEvent => ImageDownloading,
                ImageDownloadedEvent => ImageDownloaded,
                ImageDeletedEvent => ImageDeleted,
                _ => null
            };
            handler?.Invoke(sender, args);
            return !args.CancelAction;
        }
    }
}
