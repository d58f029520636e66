using System.Drawing;
using CymeVex.PlugIns.Episerver.Events;
using CymeVex.PlugIns.Episerver.Interfaces;
using CymeVex.PlugIns.Episerver.ScheduledJobs;
using CymeVexServer;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Xunit;

namespace CymeVex.PlugIns.Episerver.Tests;

/// <summary>Imports and resyncs through the asset server stand-in.</summary>
public class ImportTests
{
    private const string Tenant = "http://127.0.0.1:8091";

    public ImportTests() => TestSite.Start();

    private static ICymeVexSynchronizer Synchronizer => ServiceLocator.Current.GetInstance<ICymeVexSynchronizer>();
    private static CymeVexEvents Events => ServiceLocator.Current.GetInstance<CymeVexEvents>();

    private static int BlobWidth(MediaData media)
    {
        // Opens the blob file itself, so this only works while the blob provider keeps files on
        // local disk.
        using (var image = Image.FromFile(media.BinaryData.ID.LocalPath)) return image.Width;
    }

    [Fact]
    public async Task ArchivePagesImportEachAllowedAssetWithItsMetadata()
    {
        // Empties the asset folder so that the archive lists only the files made below, which
        // keeps the page counts exact.
        foreach (var file in Directory.GetFiles(TestSite.AssetFolder)) File.Delete(file);
        var href = TestSite.AddAsset("archive-harbour.jpg", 300);
        File.WriteAllText(Path.Combine(TestSite.AssetFolder, "archive-harbour.jpg.json"), "{\"120\": \"Harbour at dawn\", \"116\": \"CymeVex\", \"25\": [\"harbour\", \"dawn\"]}");
        TestSite.AddAsset("archive-logo.png", 120);
        File.WriteAllText(Path.Combine(TestSite.AssetFolder, "archive-notes.txt"), "not an image");

        var first = await Synchronizer.SynchronizeItems(AssetServer.ArchivePath, true, false);
        var last = await Synchronizer.SynchronizeItems(first.NextPageUrl, true, false);

        // The first page checks and imports 2 items and links to "?p=1". The last page checks 1,
        // changes none and gives no next link, so the text file is the item that is checked but
        // not imported.
        Assert.Equal((2, 2, 0, AssetServer.ArchivePath + "?p=1"), (first.CheckedItemCount, first.ChangedItemCount, first.FailedItemCount, first.NextPageUrl));
        Assert.Equal((1, 0, null), (last.CheckedItemCount, last.ChangedItemCount, last.NextPageUrl));
        var mapping = ServiceLocator.Current.GetInstance<IdentityMappingService>().Get(new Uri(Tenant + href));
        var image = TestSite.Get<TestImage>(mapping.ContentLink);
        Assert.Equal(("archive-harbour.jpg", "Harbour at dawn", "CymeVex"), (image.Name, image.Description, image.Copyright));
        Assert.Equal(new[] { "harbour", "dawn" }, image.Keywords);
        // Only the start is fixed: the asset URL, the cache URL it was exported from and the API
        // name, joined by '|'. More follows the last separator.
        Assert.StartsWith(Tenant + href + "|" + Tenant + "/fotoweb/cache/200/archive-harbour.jpg|ExportApi|", image.CymeVexUrl);
        // The stored date is converted to UTC before it is compared with the file's UTC write
        // time.
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(TestSite.AssetFolder, "archive-harbour.jpg")), image.CymeVexModifiedDate.ToUniversalTime());
        // 200 matches the width in the cache URL that the export went through.
        Assert.Equal(200, BlobWidth(image));
        var month = TestSite.Get<ContentFolder>(image.ParentLink);
        var year = TestSite.Get<ContentFolder>(month.ParentLink);
        // The image sits in a folder named after the current month, inside a folder named after
        // the current year, whose parent has ID 1.
        Assert.Equal((DateTime.Now.Month.ToString(), DateTime.Now.Year.ToString(), 1), (month.Name, year.Name, year.ParentLink.ID));
    }

    [Fact]
    public async Task FetchImportsThroughTheExportApiAndResyncsOnTheSecondFetch()
    {
        var href = TestSite.AddAsset("fetch-photo.jpg", 300);

        var link = await Synchronizer.FetchItemReference(href, null, false);
        var imported = TestSite.Get<TestImage>(link);
        Assert.Equal(200, BlobWidth(imported));
        Assert.Contains("|ExportApi|", imported.CymeVexUrl);

        // Moving the write time five minutes ahead makes the asset look modified. The second fetch
        // must then resync into the same content, with a new blob and a later modified date.
        File.SetLastWriteTimeUtc(Path.Combine(TestSite.AssetFolder, "fetch-photo.jpg"), DateTime.UtcNow.AddMinutes(5));
        Assert.Equal(link, await Synchronizer.FetchItemReference(href, null, false));
        var resynced = TestSite.Get<TestImage>(link);
        Assert.NotEqual(imported.BinaryData.ID, resynced.BinaryData.ID);
        Assert.True(resynced.CymeVexModifiedDate > imported.CymeVexModifiedDate);
    }

    [Fact]
    public async Task FetchOfAPngDownloadsTheOriginalThroughTheDownloadApi()
    {
        var href = TestSite.AddAsset("fetch-logo.png", 120);

        var image = TestSite.Get<TestImage>(await Synchronizer.FetchItemReference(href, null, false));

        // Unlike the JPEG, which is exported at width 200, the PNG blob must equal the original
        // file byte for byte and is marked DownloadAPI.
        Assert.Equal(File.ReadAllBytes(Path.Combine(TestSite.AssetFolder, "fetch-logo.png")), File.ReadAllBytes(image.BinaryData.ID.LocalPath));
        Assert.Equal("fetch-logo.png", image.Name);
        Assert.Contains("|DownloadAPI|", image.CymeVexUrl);
    }

    [Fact]
    public async Task AnAssetNamedWithoutExtensionTakesTheExtensionOfItsDownload()
    {
        var item = await ServiceLocator.Current.GetInstance<ICymeVexHttpClient>().GetItem(TestSite.AddAsset("no-extension.jpg", 300), null);
        // The Filename has no extension and the download URL is the item's preview URL, so the
        // only source for "no-extension.jpg" below is the extension of the downloaded file.
        var asset = new AssetInformation { Filename = "no-extension", Modified = item.Modified, DownloadUrl = item.PreviewUrl, Href = item.Url };

        var link = await ServiceLocator.Current.GetInstance<IAssetSynchronizer>().SynchronizeAsset(asset, item, false);

        Assert.Equal("no-extension.jpg", TestSite.Get<TestImage>(link).Name);
    }

    [Fact]
    public async Task ImageDownloadingHandlerCancelsTheImportWithItsReason()
    {
        var href = TestSite.AddAsset("fetch-cancelled.jpg", 100);
        // The handler sets CancelAction and a reason. The fetch must then throw
        // OperationCanceledException with that reason as its message, and no identity mapping may
        // exist for the asset's URL.
        EventHandler<CymeVexImageEventArgs> cancel = (_, args) => { args.CancelAction = true; args.CancelReason = "not licensed for web"; };
        Events.ImageDownloading += cancel;
        try
        {
            var error = await Assert.ThrowsAsync<OperationCanceledException>(() => Synchronizer.FetchItemReference(href, null, false));
            Assert.Equal("not licensed for web", error.Message);
            Assert.Null(ServiceLocator.Current.GetInstance<IdentityMappingService>().Get(new Uri(Tenant + href)));
        }
        finally
        {
            Events.ImageDownloading -= cancel;
        }
    }

    private static (int Checked, int Changed, int Failed, string Report) Run(CymeVexUpdateScheduledJob job)
    {
        var report = job.Execute();
        // Takes the first three integers in the report as checked, changed and failed. A report
        // whose first numbers are 5, 1 and 2 gives (5, 1, 2, report). A report with fewer than
        // three numbers throws on the indexing below.
        var counts = System.Text.RegularExpressions.Regex.Matches(report, @"\d+").Cast<System.Text.RegularExpressions.Match>().Select(m => int.Parse(m.Value)).ToArray();
        return (counts[0], counts[1], counts[2], report);
    }

    [Fact]
    public async Task ScheduledJobsResyncChangedAssetsAndReportDeletedOnes()
    {
        var changed = await Synchronizer.FetchItemReference(TestSite.AddAsset("job-changed.jpg", 300), null, false);
        var unchanged = await Synchronizer.FetchItemReference(TestSite.AddAsset("job-unchanged.jpg", 300), null, false);
        var gone = await Synchronizer.FetchItemReference(TestSite.AddAsset("job-gone.jpg", 300), null, false);
        // The first run gives baseline counts, because the job's totals can include content
        // imported outside this test.
        var before = Run(new CymeVexUpdateScheduledJob());
        // Blob IDs are captured now so that the replacements made by later runs can be detected.
        var unchangedBlob = TestSite.Get<TestImage>(unchanged).BinaryData.ID;
        var changedBlob = TestSite.Get<TestImage>(changed).BinaryData.ID;
        File.SetLastWriteTimeUtc(Path.Combine(TestSite.AssetFolder, "job-changed.jpg"), DateTime.UtcNow.AddMinutes(5));
        File.Delete(Path.Combine(TestSite.AssetFolder, "job-gone.jpg"));
        var deleted = new List<ContentReference>();
        EventHandler<CymeVexImageEventArgs> onDeleted = (_, args) => deleted.Add(args.ContentLink);
        Events.ImageDeleted += onDeleted;
        try
        {
            var after = Run(new CymeVexUpdateScheduledJob());
            var forced = Run(new CymeVexUpdateScheduledJobForce());

            // After one change and one deletion, the checked total stays the same, exactly one
            // asset is resynced and failures rise by one, for the deleted file.
            Assert.Equal((before.Checked, 1, before.Failed + 1), (after.Checked, after.Changed, after.Failed));
            Assert.Contains("File has been removed from CymeVex: File not found " + Tenant + "/fotoweb/archives/5000-assets/job-gone.jpg.info episerver-content:" + gone.ID, after.Report);
            Assert.Contains(gone, deleted);
            Assert.NotEqual(changedBlob, TestSite.Get<TestImage>(changed).BinaryData.ID);
            // The forced job resyncs every asset that did not fail, so changed equals checked
            // minus failed; with 10 checked and 3 failed it must report 7 changed.
            Assert.Equal((after.Checked, after.Checked - after.Failed, after.Failed), (forced.Checked, forced.Changed, forced.Failed));
            // The forced run replaces even the blob of the asset whose file was never touched.
            Assert.NotEqual(unchangedBlob, TestSite.Get<TestImage>(unchanged).BinaryData.ID);
        }
        finally
        {
            Events.ImageDeleted -= onDeleted;
        }
    }
}
