/*
 * Checks the document retrievers that the shared host loaded, in three ways. The COM-based
 * retrievers are checked through their private process check and their empty answer. The
 * BluebeamRevuRetriever is checked against a records file written under the common application
 * data folder. The socket retriever and status provider are checked by sending JSON messages over
 * a local WebSocket. Every lookup goes through fixture.Host.GetDocument with an error callback
 * that rethrows, so a retriever's exception fails the test instead of being dropped. The socket
 * lookups poll through Eventually so that a lookup made before the sent messages are handled
 * doesn't fail at once.
 */
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json;
using Plugins.AutoCAD;
using Plugins.AutoDeskInventor;
using Plugins.MsProject;
using Plugins.Visio;
using Xunit;
using static Tests.HostFixture;

namespace Tests;

[Collection("host")]
public class DocumentRetrieverTests(HostFixture fixture)
{
    [Theory]
    [InlineData(typeof(AutoCADRetriever), "acad")]
    [InlineData(typeof(InventorRetriever), "Inventor")]
    [InlineData(typeof(MsProjectRetriever), "WINPROJ")]
    [InlineData(typeof(VisioRetriever), "VISIO")]
    public void ComRetriever_TakesOnlyItsProcess_AndAnswersNoneWhenItsApplicationIsNotRunning(Type retrieverType, string processName)
    {
        // Single throws unless the host holds exactly one retriever of this exact type, since
        // GetType equality ignores subclasses.
        var retriever = fixture.Host.DocumentRetrievers.Single(r => r.GetType() == retrieverType);
        // CheckForProcess is private, so reflection binds it to this retriever instance as a
        // delegate; if no such method exists, GetMethod returns null and the call fails here.
        var takes = retrieverType.GetMethod("CheckForProcess", BindingFlags.NonPublic | BindingFlags.Instance)!
            .CreateDelegate<Func<ApplicationInfo, bool>>(retriever);

        // The name is passed upper-cased, for example "ACAD" for "acad", to check that the match
        // ignores case.
        Assert.True(takes(Application(processName.ToUpperInvariant(), 1)));
        Assert.False(takes(Application("notepad", 1)));
        // With no running instance of the application to ask, GetDocument is expected to return
        // null rather than throw.
        Assert.Null(retriever.GetDocument(Application(processName, 1)));
    }

    [Fact]
    public void Bluebeam_FindsTheNewestRecordOfTheFileThatEitherTitleFormNames()
    {
        // The version names the folder, and the same value is passed as the product major version;
        // the last assertion shows that without it nothing is found.
        const int version = 987;
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), $@"Bluebeam Software\{version}");
        Directory.CreateDirectory(folder);
        try
        {
            // BinaryWriter writes strings length-prefixed in UTF-8 and numbers little-endian,
            // which is the layout the retriever reads back.
            using (var writer = new BinaryWriter(File.Create(Path.Combine(folder, "BRDRecords")), Encoding.UTF8))
            {
                writer.Write(1u);
                writer.Write(0L);
                // The count written here, 3, must match the number of records the loop below
                // writes.
                writer.Write(3u);
                // Two records name Plan.pdf; written becomes the day of the month, so the /tower
                // record (2) is a day newer than the /old record (1) and is the one expected back.
                foreach (var (path, name, written) in new[] { ("/old", "Plan.pdf", 1L), ("/tower", "Plan.pdf", 2L), ("/tower", "Section A.pdf", 1L) })
                {
                    writer.Write(0L);
                    writer.Write(false);
                    writer.Write(path);
                    writer.Write(name);
                    writer.Write(new DateTime(2026, 12, (int)written).Ticks);
                    writer.Write(1);
                    writer.Write("title");
                    writer.Write("author ");
                }
            }

            // productVersion defaults to the folder's version; passing null takes the version
            // away.
            DocumentInfo Document(string title, int? productVersion = version) =>
                fixture.Host.GetDocument(Application("BluebeamRevu", 9, title, productVersion), (_, ex) => throw ex);

            // Title form "name - profile - Revu ...": "Plan" matches both Plan.pdf records and the
            // newest wins, giving group name Plan.pdf, full path /tower/Plan.pdf and type
            // BluebeamRevu.
            Assert.Equal(("Plan.pdf", "/tower/Plan.pdf", "BluebeamRevu"), Info(Document("Plan - default - Revu 21")));
            // Second title form "name | profile path | Revu": the trailing asterisk is dropped
            // before the name is matched against the records.
            Assert.Equal("/tower/Section A.pdf", Document(@"Section A* | \\server\profiles\default.bpx | Revu").DocumentName);
            // The same form with a differently cased profile path still finds the newest Plan.pdf.
            Assert.Equal("/tower/Plan.pdf", Document(@"Plan | \\Server\Profiles\Default.bpx | Revu").DocumentName);
            // An unmatched name, a title in neither form, and a missing product version all give
            // null.
            Assert.Null(Document("Unknown - default - Revu"));
            Assert.Null(Document("Plan.pdf"));
            Assert.Null(Document("Plan - default - Revu", productVersion: null));
        }
        finally
        {
            // Removes the version folder and its records file even when an assertion fails.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task BrowserSocket_AnswersByProcessIdElseByMappedName_WithPrivateOrActiveStatus()
    {
        using var socket = new ClientWebSocket();
        // Each message is serialized with Newtonsoft, so properties left out of an anonymous
        // object are simply absent from the JSON.
        await socket.ConnectAsync(new Uri("ws://127.0.0.1:64103/"), CancellationToken.None);
        await Send(socket, new { ProcessName = "firefox", ProcessId = 4242, Title = "Docs", IsPrivate = true, Url = "https://docs.example.com/a?b=1" });
        // This message has no ProcessId, so it is reachable only through the name fallback, which
        // later answers both chrome and msedge.
        await Send(socket, new { ProcessName = "firefox", Title = "Mail", IsPrivate = false, Url = "https://mail.example.org/inbox" });
        // DocumentType file or title replaces the URL: the group name becomes the file name or,
        // for title, the DocumentName itself.
        await Send(socket, new { ProcessName = "opera", ProcessId = 5151, Title = "Report", DocumentType = "file", Document = "/home/u/report.pdf" });
        await Send(socket, new { ProcessName = "opera", ProcessId = 5152, Title = "News", DocumentType = "title", DocumentName = "Today's news" });

        // A URL gives group name = host, document name = the full URL, and type url.
        Assert.Equal(("docs.example.com", "https://docs.example.com/a?b=1", "url"), Info(await Eventually(() => Document("firefox", 4242))));
        // chrome 777 matches no process id, so the answer comes from the firefox message sent
        // without one.
        Assert.Equal(("mail.example.org", "https://mail.example.org/inbox", "url"), Info(await Eventually(() => Document("chrome", 777))));
        Assert.Equal(("report.pdf", "/home/u/report.pdf", "file"), Info(await Eventually(() => Document("opera", 5151))));
        Assert.Equal(("Today's news", "Today's news", "title"), Info(await Eventually(() => Document("opera", 5152))));
        // Process id 1 matches neither opera message, and no opera message without an id exists to
        // fall back to. This is checked only after the awaited lookups above have succeeded.
        Assert.Null(Document("opera", 1));

        // Status follows IsPrivate: true gives Private. msedge falls back by name to the Mail
        // message, whose false gives Active. The opera file message sent no IsPrivate and gives
        // null.
        Assert.Equal(ApplicationStatus.Private, Status("firefox", 4242));
        Assert.Equal(ApplicationStatus.Active, Status("msedge", 778));
        Assert.Null(Status("opera", 5151));
    }

    private DocumentInfo Document(string processName, int processId) =>
        fixture.Host.GetDocument(Application(processName, processId), (_, ex) => throw ex);

    private ApplicationStatus? Status(string processName, int processId) =>
        fixture.Host.GetStatus(new ActiveProcess { ProcessName = processName, ProcessId = processId });

    /// <summary>
    /// The tuple order is group name, document name, type, matching the expected tuples above.
    /// </summary>
    private static (string, string, string) Info(DocumentInfo document) => (document.DocumentGroupName, document.DocumentName, document.DocumentType);

    /// <summary>
    /// Sends the whole JSON as one text frame, because endOfMessage is true.
    /// </summary>
    private static Task Send(ClientWebSocket socket, object message) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>
    /// Retries up to 50 times, 100 ms apart (about five seconds), then calls find once more and
    /// returns that result, which may still be null.
    /// </summary>
    private static async Task<DocumentInfo> Eventually(Func<DocumentInfo> find)
    {
        for (var attempt = 0; attempt < 50 && find() == null; attempt++)
            await Task.Delay(100);
        return find();
    }
}
