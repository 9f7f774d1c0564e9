/*
 * Runs the plug-in assembly from a console. The static Load does all wiring in the constructor,
 * and later calls only read what the plug-ins registered. Settings, the timeline registry and the
 * source registry are created by property initializers before the constructor body runs. They are
 * handed to the services as singletons, so they are the same objects the plug-ins register into
 * and that LoadTimeline, LoadDayView and Search consult. The retriever and status-provider lists
 * are fixed once the plug-ins exist, and GetDocument and GetStatus walk them in that order.
 */
using System.Reflection;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Example;

/// <summary>
/// Loads the plug-ins as the host does: every configurator adds its services to one collection, then every
/// [Plugin] class is created and registers what it offers. A namespace is one plug-in: when its configurator
/// fails, its plug-in classes are not created.
/// </summary>
public class PluginHost
{
    public const string PluginAssemblyName = "AssemblyPlugins";

    private PluginHost(string contentDir)
    {
        // Set before any configurator or plug-in runs, so one that reads the data folder from the
        // shared settings gets the content folder.
        Settings.Set(GlobalAppSettings.DataDirKey, contentDir);
        var assembly = Assembly.Load(PluginAssemblyName);
        var context = new PluginContext(PluginAssemblyName, Path.GetDirectoryName(assembly.Location), contentDir);

        var services = new ServiceCollection()
            .AddSingleton(context)
            .AddSingleton(Settings)
            .AddSingleton<ITimelineTypeRegistry>(Timelines)
            .AddSingleton<ITimelineFactory>(Timelines)
            .AddSingleton<ITimelineEntityFactory>(Timelines)
            .AddSingleton<ISourceTypeRegistry>(Sources)
            .AddSingleton<ITranslator, Translator>()
            .AddSingleton<IPE, PE>()
            .AddSingleton<TimelinesMessageClient>();

        // Sorting by full name fixes the order in which configurators run and plug-ins are built,
        // whatever order the assembly lists its types in.
        var types = LoadableTypes(assembly).Where(t => t.IsClass && !t.IsAbstract).OrderBy(t => t.FullName).ToArray();
        foreach (var type in types.Where(typeof(IServiceConfigurator).IsAssignableFrom))
        {
            try
            {
                // A configurator whose constructor takes just a PluginContext gets the context.
                // Otherwise its parameterless constructor is used, and a type with neither throws,
                // which is recorded as a failure.
                var configurator = type.GetConstructor(new[] { typeof(PluginContext) }) is { } withContext
                    ? withContext.Invoke(new object[] { context })
                    : Activator.CreateInstance(type);
                ((IServiceConfigurator)configurator).ConfigureServices(services);
            }
            catch (Exception ex)
            {
                // The indexer overwrites, so only the last reason per namespace is kept.
                Failures[type.Namespace] = Innermost(ex).Message;
            }
        }

        // Built after every configurator, so a plug-in may depend on services from any namespace.
        // Services that a configurator added before it threw stay in the collection.
        Services = services.BuildServiceProvider();
        // Where is evaluated as the loop runs, so a [Plugin] class that fails also stops the later
        // classes of its namespace, in name order, from being created.
        foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null && !Failures.ContainsKey(t.Namespace)))
        {
            try
            {
                // Single throws when the type has no public constructor or more than one, and that
                // is recorded as the namespace's failure.
                var constructor = type.GetConstructors().Single();
                // ConstructorInfo.Invoke wraps a constructor's exception in
                // TargetInvocationException, which is why Innermost is used.
                Plugins.Add(constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray()));
            }
            catch (Exception ex)
            {
                Failures[type.Namespace] = Innermost(ex).Message;
            }
        }

        // Lowest CallOrder first, with a retriever lacking the attribute counted as 0. OrderBy is
        // stable, so CallOrder 10, none, -5 gives -5, none, 10, and ties keep the container's
        // order.
        DocumentRetrievers = Services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0).ToArray();
        // Highest priority first; a provider without the attribute yields null, which sorts below
        // every value and so comes last.
        StatusProviders = Services.GetServices<IApplicationStatusProvider>()
            .OrderByDescending(p => p.GetType().GetCustomAttribute<ApplicationStatusProviderAttribute>()?.ApplicationStatusPriority).ToArray();
    }

    public GlobalAppSettings Settings { get; } = new GlobalAppSettings();
    public TimelineTypeRegistry Timelines { get; } = new TimelineTypeRegistry();
    public SourceTypeRegistry Sources { get; } = new SourceTypeRegistry();
    public IServiceProvider Services { get; }
    public List<object> Plugins { get; } = new List<object>();

    /// <summary>The plug-ins (by namespace) that could not be loaded, with the reason.</summary>
    public Dictionary<string, string> Failures { get; } = new Dictionary<string, string>();

    public IDocumentRetreiver[] DocumentRetrievers { get; }
    public IApplicationStatusProvider[] StatusProviders { get; }

    public static PluginHost Load(string contentDir) => new PluginHost(contentDir);

    /// <summary>
    /// A timeline from its file: its type name and, as the host keeps it, its fields and saved properties, such as
    /// {"TypeName": "...", "TimelineKey": "...", "Properties": {...}}.
    /// </summary>
    public Timeline LoadTimeline(string path)
    {
        var json = File.ReadAllText(path);
        // The type name is read first so the registered factory builds the right timeline class;
        // PopulateObject then fills that object from the same text.
        var timeline = Timelines.Create((string)JObject.Parse(json)["TypeName"]);
        // DateParseHandling.None keeps date-like strings as text, so ValidUntilUtc stays the ISO
        // string that Office365Credentials parses.
        JsonConvert.PopulateObject(json, timeline, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        return timeline;
    }

    /// <summary>The day view of the timeline, from the loader that its plug-in registered.</summary>
    public Activity[] LoadDayView(Timeline timeline, DateTime from, DateTime to, TimeSpan timeout)
    {
        // RunContinuationsAsynchronously keeps the loader's callback thread from running the
        // task's continuations inline.
        var loaded = new TaskCompletionSource<Activity[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // One timeline is loaded, with null as its state, and the loader reports through the
        // callback.
        Sources.DayViewLoaders[timeline.TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, to, (results, error) =>
        {
            // TrySet ignores a second callback, or one that arrives after a timeout, instead of
            // throwing.
            if (error != null)
                loaded.TrySetException(error);
            else
                loaded.TrySetResult(results[timeline].Activities);
        });
        // When the load failed, Wait itself throws an AggregateException around the loader's
        // error; Innermost reaches it. On timeout the load is not cancelled.
        if (!loaded.Task.Wait(timeout))
            throw new TimeoutException("The day view did not load; the log tells why.");
        // GetResult returns the already completed result without wrapping exceptions.
        return loaded.Task.GetAwaiter().GetResult();
    }

    /// <summary>The activities that the fetcher registered for the timeline's type finds on these days.</summary>
    public Activity[] Search(Timeline timeline, DateTime firstDay, DateTime lastDay) =>
        Sources.ActivityFetchers[timeline.TypeName]
            .Enumerate(timeline, WindowsDayStartShiftHelper.ToDayStamp(firstDay), WindowsDayStartShiftHelper.ToDayStamp(lastDay), "", false)
            .ToArray();

    /// <summary>The first document that a retriever finds, asking them in their call order; a retriever's exception goes to onError.</summary>
    public DocumentInfo GetDocument(ApplicationInfo application, Action<IDocumentRetreiver, Exception> onError)
    {
        foreach (var retriever in DocumentRetrievers)
        {
            try
            {
                // A null result passes to the next retriever; a retriever that throws is reported
                // and also passed over.
                if (retriever.GetDocument(application) is { } document)
                    return document;
            }
            catch (Exception ex)
            {
                onError(retriever, ex);
            }
        }

        // No retriever found a document.
        return null;
    }

    /// <summary>
    /// Select is lazy, so providers are asked in priority order and the ones after the first
    /// non-null status are never called.
    /// </summary>
    public ApplicationStatus? GetStatus(ActiveProcess process) =>
        StatusProviders.Select(p => p.GetApplicationStatus(process, 0)).FirstOrDefault(s => s.HasValue);

    /// <summary>
    /// Follows InnerException down to the exception that has none, such as the plug-in's own error
    /// under a TargetInvocationException.
    /// </summary>
    public static Exception Innermost(Exception ex) => ex.InnerException == null ? ex : Innermost(ex.InnerException);

    /// <summary>The assembly's types, less the WPF views, which don't load where WPF doesn't run.</summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types that failed to load appear as null entries in ex.Types and are dropped; the
            // rest are still used.
            return ex.Types.Where(t => t != null);
        }
    }

    private object Resolve(Type type)
    {
        // A Func<T> parameter gets a delegate that asks the provider on each call, so a transient
        // service gives a new instance every time.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
            return typeof(PluginHost).GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(type.GetGenericArguments()).Invoke(this, null);
        // Throws when no service of that type is registered, which fails the plug-in.
        return Services.GetRequiredService(type);
    }

    private Func<T> CreateFactory<T>() => () => Services.GetRequiredService<T>();
}
