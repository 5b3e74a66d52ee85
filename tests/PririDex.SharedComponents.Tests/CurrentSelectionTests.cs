/*
 * Renders CurrentSelection in a bUnit context whose services are real objects or DispatchProxy
 * proxies. The test then acts as the host: it calls the GetSelectedObjects callback the component
 * registered and checks that a message carrying request id r7 is sent back. HostClient stores
 * registrations and records sends, while Recorder makes any interface into a proxy that asks a
 * function first and otherwise returns empty defaults.
 */
using System.Reflection;
using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using PririDex.SharedComponents.Tools;

namespace PririDex.SharedComponents.Tests;

// The host asks for the current selection (GetSelectedObjects); the answer goes back to the host
// client as JSON carrying the host's request id.
public class CurrentSelectionTests
{
    [Fact]
    public async Task Host_request_for_the_selection_is_answered_with_its_request_id()
    {
        await using var ctx = new BunitContext();
        // In loose mode, JS interop calls nobody set up return defaults instead of failing the
        // render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var client = new HostClient();
        var holder = new GridExportOperationHolder();
        IConfiguration config = new ConfigurationBuilder().Build();
        ctx.Services.AddSingleton<ISeltavanClientClient>(client.Proxy);
        ctx.Services.AddSingleton(holder);
        ctx.Services.AddSingleton(new GridSourceRegistry(holder));
        ctx.Services.AddSingleton(new ThemeFactory(config));
        ctx.Services.AddSingleton(new MemoryLogger("test"));
        ctx.Services.AddSingleton(new MandantSelectionWindowsHandler());
        ctx.Services.AddSingleton(new OptionsWindowHandler());
        ctx.Services.AddSingleton(new BasicObjectManager(client.Proxy));
        ctx.Services.AddSingleton(new SplashScreenHandler());
        ctx.Services.AddSingleton(HostClient.Empty<IImageCacheService>());
        ctx.Services.AddSingleton(HostClient.Empty<IHelperService>());
        ctx.Services.AddSingleton(HostClient.Empty<ICameraService>());
        ctx.Services.AddSingleton<ClipboardService>();

        var selection = ctx.Render<CurrentSelection>();
        // The callback must have been registered during Render, or the dictionary lookup throws.
        // InvokeAsync runs it on the renderer's dispatcher, and it answers "Data".
        string reply = await selection.InvokeAsync(() => client.Callbacks["GetSelectedObjects"]("host", "requestId=r7"));

        Assert.Equal("Data", reply);
        // The reply can be sent after the callback returns, so WaitForAssertion retries until a
        // GetSelectedObjects message containing "r7" shows up.
        selection.WaitForAssertion(() => Assert.Contains(client.Sent, m =>
            m.Method == "GetSelectedObjects" && m.Content.Contains("\"r7\"")));
    }

    /// <summary>The host client: keeps the registered callbacks and records what is sent.</summary>
    private sealed class HostClient
    {
        /// <summary>
        /// Keyed by method name, so registering the same name again replaces the earlier callback.
        /// </summary>
        public readonly Dictionary<string, Func<string, string, Task<string>>> Callbacks = new();
        public readonly List<(string Method, string Content)> Sent = new();
        public ISeltavanClientClient Proxy { get; }

        /// <summary>
        /// Only three members get an answer: registration is stored, GetSeltavanClient reports
        /// client id "host", and CallMethodAsync records the header's method and the content. Every
        /// other call yields null, which sends Recorder to its defaults.
        /// </summary>
        public HostClient() => Proxy = Recorder.Create<ISeltavanClientClient>((method, args) => method.Name switch
        {
            nameof(ISeltavanClientClient.RegisterCallBackMethod) => Register((string)args[0]!, (Func<string, string, Task<string>>)args[1]!),
            nameof(ISeltavanClientClient.GetSeltavanClient) => Task.FromResult(new SeltavanClientInfo { ClientId = "host" }),
            nameof(ISeltavanClientClient.CallMethodAsync) => Send(((SeltavanClientHeader)args[0]!).Method, (string)args[1]!),
            _ => null
        });

        /// <summary>
        /// Every call on this proxy takes the default path in Recorder.Invoke.
        /// </summary>
        public static T Empty<T>() where T : class => Recorder.Create<T>((_, _) => null);

        private Task Register(string method, Func<string, string, Task<string>> callback)
        {
            Callbacks[method] = callback;
            return Task.CompletedTask;
        }

        private Task<string> Send(string method, string content)
        {
            lock (Sent) Sent.Add((method, content));
            return Task.FromResult(string.Empty);
        }
    }

    /// <summary>An interface answering through a function, else with empty results.</summary>
    public class Recorder : DispatchProxy
    {
        /// <summary>
        /// Create overwrites this right after building the proxy; the default makes a bare proxy
        /// answer with empty results.
        /// </summary>
        private Func<MethodInfo, object?[], object?> _answer = (_, _) => null;

        public static T Create<T>(Func<MethodInfo, object?[], object?> answer) where T : class
        {
            // DispatchProxy builds a class deriving from Recorder that implements T, so casting
            // through object reaches the field.
            T proxy = Create<T, Recorder>();
            ((Recorder)(object)proxy)._answer = answer;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            object? result = _answer(method!, args ?? []);
            if (result != null) return result;
            // A null answer falls through by return type: Task gives a completed task, Task<X>
            // gives a finished task with default X, value types give their zero value, and void
            // and reference types give null.
            Type type = method!.ReturnType;
            if (type == typeof(Task)) return Task.CompletedTask;
            // X is known only from the method's return type, so FromResult is made generic at
            // runtime. For example, Task<SeltavanClientInfo> gives a completed task holding null.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0])
                    .Invoke(null, [null]);
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}
