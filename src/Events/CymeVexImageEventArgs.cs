using System;
using EPiServer.Core;

namespace CymeVex.PlugIns.Episerver.Events
{
    public class CymeVexImageEventArgs : EventArgs
    {
        public ContentReference ContentLink { get; set; }
        public string ImageUrl { get; set; }
        /// <summary>
        /// A handler sets this to true to cancel the action, and explains why in CancelReason.
        /// </summary>
        public Boolean CancelAction { get; set; }
        /// <summary>
        /// If CancelAction is set to true, this variable can be used to set the reason.
        /// </summary>
        public string CancelReason { get; set; }
        /// <summary>
        /// This variable can be used if you want to set your own metadata before the image file is created.
        /// </summary>
        public CymeVexItemMetadata ItemMetadata { get; set; }
    }
}
