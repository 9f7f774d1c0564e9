/*
 * Checks what PluginHost.Load left in the shared host: which timeline types, sources, document
 * retrievers and status providers are registered, and which plug-in failed to load and why.
 */
using Plugins.AutoCAD;
using Plugins.AutoDeskInventor;
using Plugins.BluebeamRevu;
using Plugins.CustomTitle;
using Plugins.MsProject;
using Plugins.Socket;
using Plugins.Visio;
using Xunit;

namespace Tests;

[Collection("host")]
public class HostTests(HostFixture fixture)
{
    /// <summary>
    /// The exact text that both checks compare against.
    /// </summary>
    private const string HiddenValueMessage = "The encoded resources are not part of these sources, so this value can't be read.";

    [Fact]
    public void Start_RegistersEveryPluginsTimelinesRetrieversAndStatusProvider()
    {
        var host = fixture.Host;
        string[] timelineTypes = ["ManicTime/ExchangeCalendar", "ManicTime/GoogleCalendar", "Timelines/OutlookCalendar"];

        // Order sorts the keys so the check doesn't depend on registration order; each registry
        // must hold exactly these three names.
        Assert.Equal(timelineTypes, host.Timelines.TimelineTypes.Keys.Order());
        Assert.Equal(timelineTypes, host.Sources.DayViewLoaders.Keys.Order());
        Assert.Equal(timelineTypes, host.Sources.ActivityFetchers.Keys.Order());
        Assert.Equal(timelineTypes, host.Sources.AddTimelineViewModelFactories.Keys.Order());
        Assert.Equal(timelineTypes, host.Sources.SourceTypes.Keys.Order());
        // Ordering by namespace gives one fixed order, with one retriever per plug-in namespace.
        Assert.Equal(
            [typeof(AutoCADRetriever), typeof(InventorRetriever), typeof(BluebeamRevuRetriever), typeof(MsProjectRetriever), typeof(SocketDocumentRetreiver), typeof(VisioRetriever)],
            host.DocumentRetrievers.Select(r => r.GetType()).OrderBy(t => t.Namespace));
        Assert.IsType<SocketStatusProvider>(Assert.Single(host.StatusProviders));
    }

    [Fact]
    public void CustomTitleAndItsJumpLists_StopAtTheirFirstHiddenValue()
    {
        // Plugins.CustomTitle is not among the registered retrievers; it is recorded in Failures
        // with this message instead.
        Assert.Equal(HiddenValueMessage, Assert.Single(fixture.Host.Failures, f => f.Key == "Plugins.CustomTitle").Value);

        // Constructing the retriever directly fails the same way, with a NotSupportedException
        // innermost.
        var error = Assert.ThrowsAny<Exception>(() => new JumpListRecentFileRetriever());
        Assert.Equal(HiddenValueMessage, Assert.IsType<NotSupportedException>(Example.PluginHost.Innermost(error)).Message);
    }
}
