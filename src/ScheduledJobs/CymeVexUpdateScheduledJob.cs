/*
 * Two scheduled jobs synchronize media that was imported from CymeVex before: the normal job, and
 * a Force variant that only sets ForceUpdate so images are downloaded again. Execute goes through
 * each configured site's settings, checks them, and hands every media item under the root folder
 * to the synchronizer one at a time. It waits for each result and adds its counts to totals kept
 * in fields. If no item was counted, it runs one more pass with the default settings from the
 * service locator. Stop only sets a flag, which the item loop checks before each item.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using CymeVex.PlugIns.Episerver.Interfaces;
using System;
using System.Linq;

namespace CymeVex.PlugIns.Episerver.ScheduledJobs
{
    [ScheduledPlugIn(DisplayName = "CymeVex - Synchronize assets - Force", Description = "Synchronizes previously imported assets from CymeVex. Force download of images. Only to be run manually if needed")]
    public class CymeVexUpdateScheduledJobForce : CymeVexUpdateScheduledJob
    {
        /// <summary>
        /// Resolves the same services as the base parameterless constructor. Execute reads the flag
        /// for every synchronized item.
        /// </summary>
        public CymeVexUpdateScheduledJobForce() : base(ServiceLocator.Current.GetInstance<IContentLoader>(), ServiceLocator.Current.GetInstance<IContentTypeRepository>(), ServiceLocator.Current.GetInstance<ICymeVexSettingsManager>(), ServiceLocator.Current.GetInstance<ICymeVexSynchronizer>())
        {
            ForceUpdate = true;
        }
    }

    [ScheduledPlugIn(DisplayName = "CymeVex - Synchronize assets", Description = "Synchronizes previously imported assets from CymeVex")]
    public class CymeVexUpdateScheduledJob : ScheduledJobBase
    {
        private static readonly EPiServer.Logging.ILogger Logger = EPiServer.Logging.LogManager.GetLogger();
        private readonly IContentLoader _contentLoader;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly ICymeVexSettingsManager _cymevexSettingsManager;
        private readonly ICymeVexSynchronizer _cymevexSynchronizer;
        /// <summary>
        /// Set by Stop and read between items, so an item that is already being synchronized
        /// finishes first.
        /// </summary>
        private bool _stopSignaled;
        protected bool ForceUpdate;
        /// <summary>
        /// Running totals shared by all RunFromSettings passes of one Execute. Nothing in this
        /// class resets them.
        /// </summary>
        protected int _checkedItemsCount;
        protected int _changedItemsCount;
        protected int _failedItemsCount;

        public CymeVexUpdateScheduledJob() : this(ServiceLocator.Current.GetInstance<IContentLoader>(), ServiceLocator.Current.GetInstance<IContentTypeRepository>(), ServiceLocator.Current.GetInstance<ICymeVexSettingsManager>(), ServiceLocator.Current.GetInstance<ICymeVexSynchronizer>())
        {
           
        }

        /// <summary>
        /// Messages from passes and items are appended with no separator and returned in the final
        /// summary.
        /// </summary>
        protected string _message = "";

        public CymeVexUpdateScheduledJob(IContentLoader contentLoader, IContentTypeRepository contentTypeRepository,
            ICymeVexSettingsManager cymevexSettingsManager, ICymeVexSynchronizer cymevexSynchronizer)
        {
            // Allows the scheduler to offer a stop action, which reaches Stop.
            IsStoppable = true;
            _contentLoader = contentLoader;
            _contentTypeRepository = contentTypeRepository;
            _cymevexSettingsManager = cymevexSettingsManager;
            _cymevexSynchronizer = cymevexSynchronizer;
        }

        public override void Stop()
        {
            // Flag set to quit any iterations  
            _stopSignaled = true;
        }

        public override string Execute()
        {
            OnStatusChanged(string.Format("Starting execution of {0}", this.GetType()));

            // A null or empty configuration list goes straight to the fallback below.
            if (_cymevexSettingsManager.CymeVexConfigs != null && _cymevexSettingsManager.CymeVexConfigs.Any())
            {
                foreach (var cymeVexConfig in _cymevexSettingsManager.CymeVexConfigs)
                {
                    // Only the first entry of each configuration is used, and configurations
                    // without settings are skipped.
                    var cymevexSettings = cymeVexConfig.FirstOrDefault()?.Settings;
                    if (cymevexSettings != null)
                    {
                        RunFromSettings(cymevexSettings);
                    }
                }
            }

            // Zero checked items, whether there were no configurations or their folders held
            // nothing to synchronize, triggers one pass with the globally registered settings.
            // This pass can cover a root folder already handled above.
            if (_checkedItemsCount == 0)
            {
                RunFromSettings(ServiceLocator.Current.GetInstance<ICymeVexSettings>());
            }

            return "Job Complete. Found a total of " + _checkedItemsCount + " assets from CymeVex, updated " + _changedItemsCount + " of these with " + _failedItemsCount + " failed assets. " + _message;
        }

        private void RunFromSettings(ICymeVexSettings cymevexSettings)
        {
            // Throws ArgumentException on incomplete settings. That ends the whole Execute call,
            // not just this pass.
            ValidateJobSettings(cymevexSettings);

            // All descendants of the root folder at any depth. Folders and other non-media content
            // are skipped by the TryGet below.
            var descendants = _contentLoader.GetDescendents(cymevexSettings.RootFolderId);
            if (!descendants.Any())
            {
                _message += "No files from cymevex found";
                return;
            }

            foreach (var childRef in descendants)
            {
                if (_stopSignaled)
                {
                    _message += "Stop of job was called";
                    return;
                }

                if (!_contentLoader.TryGet(childRef, out MediaData mediaData)) continue;

                // .Result blocks until the async call completes, so items are processed one after
                // another. A failure surfaces as an AggregateException and ends the job.
                var result = _cymevexSynchronizer.SynchronizeItem(mediaData, ForceUpdate).Result;

                _checkedItemsCount += result.CheckedItemCount;
                _changedItemsCount += result.ChangedItemCount;
                _failedItemsCount += result.FailedItemCount;

                if (!string.IsNullOrEmpty(result.Message))
                {
                    _message += result.Message;
                }

                // Reports progress after every item using the running totals across all passes so
                // far.
                OnStatusChanged("Job in progress: Found a total of " + _checkedItemsCount + " assets from CymeVex, updated " + _changedItemsCount + " of these with " + _failedItemsCount + " failed assets.");
            }

        }

        /// <summary>
        /// Checks run in order and the first failure throws: credentials, then root folder, then
        /// tenant URL, then a media content type.
        /// </summary>
        private void ValidateJobSettings(ICymeVexSettings cymevexSettings)
        {
            if (string.IsNullOrEmpty(cymevexSettings.ServerClientId) || string.IsNullOrEmpty(cymevexSettings.ServerClientSecret))
            {
                throw new ArgumentException("Seems like you didn't complete the CymeVex configuration. Missing either ServerClientId, ServerClientSecret or both of them. Please check ICymeVexSettings implementation or Web.config Appsettings.");
            }

            if (ContentReference.IsNullOrEmpty(cymevexSettings.RootFolderId))
            {
                throw new ArgumentException("RootFolderId is not set. Please give it a value in AppSettings.");
            }

            if (string.IsNullOrWhiteSpace(cymevexSettings.CymeVexTenantUrl))
            {
                throw new ArgumentException("TenantUrl is not set. Please give it a value in AppSettings.");
            }

            var typeOfInterface = typeof(ICymeVexMedia);
            // Every loaded assembly is scanned for a concrete type implementing ICymeVexMedia.
            // Types whose name ends with "Proxy" do not count.
            if (AppDomain.CurrentDomain.GetAssemblies().SelectMany(s => s.GetTypes()).FirstOrDefault(x => typeOfInterface.IsAssignableFrom(x) && !x.IsInterface && !x.Name.EndsWith("Proxy")) == null)
            {
                throw new ArgumentException("A content type which implements the interface " + typeof(ICymeVexMedia).Name + " could not be found.");
            }
        }
    }
}
