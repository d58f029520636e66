/*
 * Plain data holder for one asset: its file name, created and modified times, download address and
 * link, and whether the download API is used.
 */
using System;

namespace CymeVex.PlugIns.Episerver
{
    public class AssetInformation
    {
        public string Filename { get; set; }

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }
        
        public string DownloadUrl { get; set; }
        
        public string Href { get; set; }

        public bool UseDownloadApi { get; set; }
    }
}
