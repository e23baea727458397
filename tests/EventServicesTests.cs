/*
 * Checks the event service's services as DependencyResolver hands them out, resetting the resolver
 * before each test and the LogFilePath setting after it. Queue and worker tests register
 * TestProcessor instances that push what they see into thread-safe collections the test then waits
 * on. The log tests point LogFilePath at a temp file through reflection and poll it with ReadLog,
 * since the file is written in the background.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ScrumForTeamSystem.EventService.Infrastructure;
using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;
using ScrumForTeamSystem.EventService.Services;
using Xunit;

/// <summary>The event service's services, resolved through DependencyResolver as the endpoint does.</summary>
public class EventServicesTests : IDisposable
{
    /// <summary>
    /// Every log line must start with a date and time in this form.
    /// </summary>
    private const string Timestamp = @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}";
    /// <summary>
    /// The store address is whatever Url TFSIdentity reads from this XML; State holds a
    /// DefaultCollection only.
    /// </summary>
    private static readonly string Collection = new TFSIdentity(
        "<TeamFoundationServer url=\"http://localhost:8080/tfs/DefaultCollection/Services/v3.0/LocationService.asmx\" />").Url;

    public EventServicesTests()
    {
        // Each test starts from a fresh resolver, so its first call sets the services up again.
        DependencyResolver.Instance = null;
    }

    public void Dispose()
    {
        SetLogFilePath(string.Empty);
    }

    [Fact]
    public void SetUpResolvesEveryServiceAndRefusesAnUnregisteredInterface()
    {
        Assert.NotNull(DependencyResolver.GetImplementation<IActionLoggingService>());
        Assert.NotNull(DependencyResolver.GetImplementation<ICachingService>());
        Assert.NotNull(DependencyResolver.GetImplementation<IEventQueueService>());
        Assert.NotNull(DependencyResolver.GetImplementation<IWorkerProcess>());
        Assert.NotNull(DependencyResolver.GetImplementation<IServerConnectionService>());
        Assert.NotNull(DependencyResolver.GetImplementation<IWorkItemStoreRepository>());

        // An interface without a registration is refused with a ServiceException naming the type's
        // short name.
        var ex = Assert.Throws<ServiceException>(() => DependencyResolver.GetImplementation<IDisposable>());
        Assert.Equal("The 'IDisposable' you requested could not be resolved by the service container.", ex.Message);
    }

    [Fact]
    public void EnqueuedEventsAreHandedToEveryProcessorInOrderOffTheCallersThread()
    {
        // Lets the test wait up to 5 seconds for each of the four entries.
        var received = new BlockingCollection<string>();
        var threads = new ConcurrentBag<int>();
        var worker = DependencyResolver.GetImplementation<IWorkerProcess>();
        // A is registered before B, and A sleeps 200 ms on the first event.
        foreach (var name in new[] { "A", "B" })
        {
            worker.RegisterProcessor(new TestProcessor(e =>
            {
                // A slow first event would be overtaken if events were handed on in parallel.
                if (name == "A" && (string)e.EventSource == "first")
                {
                    Thread.Sleep(200);
                }

                threads.Add(Thread.CurrentThread.ManagedThreadId);
                received.Add(name + ":" + e.EventSource);
            }));
        }

        var queue = DependencyResolver.GetImplementation<IEventQueueService>();
        queue.Enqueue("first", null);
        queue.Enqueue("second", null);

        var taken = new List<string>();
        for (var i = 0; i < 4; i++)
        {
            Assert.True(received.TryTake(out var item, 5000));
            taken.Add(item);
        }

        // This order shows each event goes to A, then B, and the second event waits until both
        // processors have finished the first.
        Assert.Equal(new[] { "A:first", "B:first", "A:second", "B:second" }, taken);
        // No processor ran on the test's thread.
        Assert.DoesNotContain(Thread.CurrentThread.ManagedThreadId, threads);
        // Once all four entries have arrived, nothing is left queued.
        Assert.False(queue.HasQueuedEvents);
    }

    [Fact]
    public void StoreRepositoryCachesPerAddressAndSession()
    {
        StandInStore.Write(State);
        var repository = DependencyResolver.GetImplementation<IWorkItemStoreRepository>();

        var store = repository.GetWorkItemStore(Collection);

        Assert.NotNull(store);
        // The same address with the default session returns the cached store, while another
        // session string gets its own instance.
        Assert.Same(store, repository.GetWorkItemStore(Collection));
        Assert.NotSame(store, repository.GetWorkItemStore(Collection, "other session"));
    }

    [Fact]
    public void StoreRepositoryReportsAnUnreachableCollectionThroughExceptionMessage()
    {
        StandInStore.Write(State);
        var repository = DependencyResolver.GetImplementation<IWorkItemStoreRepository>();
        var reported = new List<Exception>();
        // A failure reaches the caller through this event, not as a thrown exception; the call
        // itself returns null.
        repository.ExceptionMessage += (sender, e) => reported.Add(e.Exception);

        Assert.Null(repository.GetWorkItemStore("http://localhost:8080/tfs/OtherCollection"));

        var ex = Assert.IsType<ServiceException>(Assert.Single(reported));
        // The ServiceException wraps the WebException raised for the unreachable collection.
        Assert.IsType<WebException>(ex.InnerException);
    }

    [Fact]
    public void LogFileGetsOneTimestampedLinePerMessageOnlyWhenItExists()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
        SetLogFilePath(path);
        var log = DependencyResolver.GetImplementation<IActionLoggingService>();

        // Logged before the file exists; after 200 ms the file is still absent, so logging does
        // not create it.
        log.LogEventMessage("dropped");
        Thread.Sleep(200);
        Assert.False(File.Exists(path));

        // Once the file exists, each message adds one timestamped line, in order.
        File.WriteAllText(path, string.Empty);
        log.LogEventMessage("first");
        log.LogEventMessage("second");

        var lines = ReadLog(path, "second").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        Assert.Matches(Timestamp + ".*first$", lines[0]);
        Assert.Matches(Timestamp + ".*second$", lines[1]);
        File.Delete(path);
    }

    [Fact]
    public void MessagesLoggedFromSeveralThreadsAtOnceAllReachTheLogFile()
    {
        var path = Path.GetTempFileName();
        SetLogFilePath(path);
        var log = DependencyResolver.GetImplementation<IActionLoggingService>();

        // Four threads log at once, as the endpoint's requests and the worker do.
        var start = new ManualResetEventSlim();
        // Task t logs the numbers t, t + 4, t + 8 and so on below 20000, so the four tasks write
        // 5000 messages each and every number once; the reset event releases them together.
        var loggers = Enumerable.Range(0, 4).Select(t => Task.Factory.StartNew(
            () =>
            {
                start.Wait();
                for (var i = t; i < 20000; i += 4)
                {
                    log.LogEventMessage("message " + i);
                }
            },
            TaskCreationOptions.LongRunning)).ToArray();
        start.Set();
        Task.WaitAll(loggers);

        var written = 0;
        // Rereads up to 50 times until 20000 distinct numbers, each taken after its line's last
        // space, are in the file; ReadLog returns as soon as any message appears.
        for (var i = 0; i < 50 && written < 20000; i++)
        {
            written = ReadLog(path, "message").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .Where(l => l.Contains("message ")).Select(l => l.Substring(l.LastIndexOf(' ') + 1)).Distinct().Count();
        }

        Assert.Equal(20000, written);
        File.Delete(path);
    }

    [Fact]
    public void ProcessorExceptionReachesTheLogFileWhenTheEventLogFails()
    {
        var path = Path.GetTempFileName();
        SetLogFilePath(path);
        var worker = DependencyResolver.GetImplementation<IWorkerProcess>();
        // The processor throws an exception with an inner one, so both messages must reach the
        // log.
        worker.RegisterProcessor(new TestProcessor(e => throw new InvalidOperationException("outer", new ArgumentException("inner"))));

        // Mono's file-backed event log under a path whose parent is a file: every write fails.
        var blocker = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(blocker, "eventlog"));
        try
        {
            DependencyResolver.GetImplementation<IEventQueueService>().Enqueue("event", null);

            var text = ReadLog(path, "outerinner");
            // The event log's own failure is logged with the Event Service prefix, and the
            // WorkerProcess line ends with the outer message followed by the inner one.
            Assert.Matches("(?m)" + Timestamp + ".*Event Service: The file '" + Regex.Escape(blocker) + "' already exists", text);
            Assert.Matches("(?m)" + Timestamp + @".*ScrumForTeamSystem\.EventService\.Services\.WorkerProcess.*outerinner$", text);
        }
        finally
        {
            // Cleared so the event log setting does not carry into later tests.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            File.Delete(path);
            File.Delete(blocker);
        }
    }

    private const string State = "<TfsServer url=\"http://localhost:8080/tfs\">"
        + "<Collection id=\"7b4f3a0e-0000-0000-0000-000000000001\" name=\"DefaultCollection\" state=\"Started\" /></TfsServer>";

    /// <summary>Points the services' LogFilePath setting at the path, as the host's config file would.</summary>
    private static void SetLogFilePath(string path)
    {
        // Reaches the Settings.Default instance and sets its string-keyed indexer, whose property
        // name is Item, for the LogFilePath key.
        var settings = typeof(DependencyResolver).Assembly.GetType("ScrumForTeamSystem.EventService.Services.Properties.Settings")
            .GetProperty("Default").GetValue(null);
        settings.GetType().GetProperty("Item", new[] { typeof(string) }).SetValue(settings, path, new object[] { "LogFilePath" });
    }

    /// <summary>Reads the log file (written in the background) once it holds the expected text.</summary>
    private static string ReadLog(string path, string expected)
    {
        var text = string.Empty;
        // Tries up to 50 times, 100 ms apart, for about 5 seconds, and returns whatever was read
        // even if the expected text never appeared.
        for (var i = 0; i < 50 && !text.Contains(expected); i++)
        {
            Thread.Sleep(100);
            // FileShare.ReadWrite lets the file be opened while the logging service may still hold
            // it open for writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                text = reader.ReadToEnd();
            }
        }

        return text;
    }

    /// <summary>
    /// Runs the given delegate for each event; its Message and ExceptionMessage events ignore
    /// subscribers, so it reports nothing through them.
    /// </summary>
    private class TestProcessor : ITfsEventProcessor
    {
        private readonly Action<ITfsEvent> process;

        public TestProcessor(Action<ITfsEvent> process)
        {
            this.process = process;
        }

        public event EventHandler<ActionEventArgs> Message { add { } remove { } }

        public event EventHandler<ExceptionActionEventArgs> ExceptionMessage { add { } remove { } }

        public void ProcessEvent(ITfsEvent tfsEvent)
        {
            this.process(tfsEvent);
        }
    }
}
