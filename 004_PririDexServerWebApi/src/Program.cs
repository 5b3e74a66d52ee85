using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.OpenApi.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PririDex.Common.Models.Identity;
using PririDex.Server.WebApi;
using PririDex.Server.WebApi.Services;
using PririDex.Server.WebApi.Hubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PririDex.Server.WebApi.Authentication;
using PririDex.Server.Components;
using Microsoft.Extensions.Primitives;
using System.Threading;
using System.Threading.Channels;
using Sentry;
using TcpSharp;
using Microsoft.AspNetCore.ResponseCompression;
using System.IO.Compression;
using Azure.AI.OpenAI;
using System.ClientModel;
using System.Net.Http;
using Microsoft.AspNetCore.SignalR;
using PririDex.Common;
using PririDex.Common.Enum;
using PririDex.Common.Objects;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Middleware;
using PririDex.Server.WebApi.Services.AiChat;
using PririDex.Server.WebApi.Services.Llm;
using PririDex.Server.WebApi.Services.PasswordReset;
using PririDex.Server.WebApi.Services.QrLogin;
using PririDex.Server.WebApi.Services.ViewDialogs;
using PririDex.Server.WebApi.Services.WebStyles;
using PririDex.Server.WebApi.Services.ClassLocks;
using System.IO;
using System.Security.Claims;
using System.Text.Json;

public class Program
{
	private static async Task Main(string[] args)
	{
		OsTypeHelper.OsType = OsType.Win32;
		var builder = WebApplication.CreateBuilder(args);

		// Dev sets its config overrides in C:\Users\<user>\.seltavan\appsettings.dev.json — passed via
		// AddJsonFile so they win over appsettings.json yet stay out of source control.
		bool devModeArg = args.Contains("--devmode", StringComparer.OrdinalIgnoreCase);
		// Only the --devmode argument loads the dev JSON files, sets up the work folder and
		// registers in the dev registry. Running in the Development environment alone still counts
		// as dev mode for Sentry.
		bool devMode = devModeArg || builder.Environment.IsDevelopment();
		if (devModeArg)
		{
			// Sources added later win. The order is profile-global file, then the file in the
			// content root, then the work folder's ResourceStore entry and the work folder's own
			// file.
			builder.Configuration.AddJsonFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".seltavan", "appsettings.dev.json"), optional: true, reloadOnChange: true);
			builder.Configuration.AddJsonFile("appsettings.dev.json", optional: true, reloadOnChange: true);

			// A dev --workfolder=<dir> seeds SeltavanConfiguration:ResourceStore in memory, ahead of appsettings.
			string? workFolder = null;
			for (int wIdx = 0; wIdx < args.Length; wIdx++)
			{
				// Both "--workfolder=<dir>" and "--workfolder <dir>" are accepted. If the flag
				// appears more than once, the last one wins. A trailing "--workfolder" with no
				// value is ignored.
				if (args[wIdx].StartsWith("--workfolder=", StringComparison.OrdinalIgnoreCase))
					workFolder = args[wIdx]["--workfolder=".Length..];
				else if (args[wIdx].Equals("--workfolder", StringComparison.OrdinalIgnoreCase) && wIdx + 1 < args.Length)
					workFolder = args[wIdx + 1];
			}
			if (!string.IsNullOrWhiteSpace(workFolder))
			{
				// Resolve the folder and create it up front.
				workFolder = DevWorkfolder.Resolve(workFolder);
				Directory.CreateDirectory(workFolder);

				builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
				{
					["SeltavanConfiguration:ResourceStore"] = workFolder,
				});

				// The workfolder's own appsettings.dev.json is added last so it wins; it is skipped when it is
				// the profile-global file itself.
				string profileGlobal = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".seltavan", "appsettings.dev.json"));
				string workfolderProfile = Path.Combine(workFolder, "appsettings.dev.json");
				// This is an ordinal case-insensitive path comparison. If it matched, adding the
				// same file twice would be redundant.
				if (!string.Equals(workfolderProfile, profileGlobal, StringComparison.OrdinalIgnoreCase))
					builder.Configuration.AddJsonFile(workfolderProfile, optional: true, reloadOnChange: true);
			}

			// Register this dev host in the parallel-dev registry keyed by the DB connection; it is
			// unregistered when the host stops.
			string? devHost = null;
			string? devCatalog = null;
			var devConnectionString = builder.Configuration["SeltavanConfiguration:ConnectionString"];
			if (!string.IsNullOrWhiteSpace(devConnectionString))
			{
				try
				{
					var devCon = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(devConnectionString);
					devHost = devCon.DataSource;
					devCatalog = devCon.InitialCatalog;
				}
				catch (Exception) { /* unparseable connection string — not a usable identity anyway */ }
			}
			// Registration happens even when no work folder or connection string is given. Empty
			// or null identity fields are passed as they stand.
			DevProcessRegistry.Register(
				workfolder: workFolder ?? "",
				dataSource: devHost,
				database: devCatalog,
				urls: builder.Configuration["urls"],
				keyPath: "Software\\Northwind Systems\\PririDex\\DevProcesses");
		}

		// A missing key counts as enabled. Any value whose upper-cased form starts with "T" (for
		// example "true" or "Tru") enables it, and anything else disables it.
		bool advertiseHttp3 = (builder.Configuration["Routing:AdvertiseHttp3"] ?? "TRUE").ToUpper().StartsWith("T");
		builder.WebHost.ConfigureKestrel(options =>
		{
			// 134217728 bytes is 128 MiB (128 × 1024 × 1024). The IIS limit below uses the same
			// value, so requests get the same cap under either server.
			options.Limits.MaxRequestBodySize = 134217728L;
			options.ConfigureEndpointDefaults(listenOptions =>
			{
				listenOptions.Protocols = advertiseHttp3 ? HttpProtocols.Http1AndHttp2AndHttp3 : HttpProtocols.Http1AndHttp2;
			});
		});

		// Sentry registers only when SentryExportPolicy allows it; a loopback DSN skips the dev-mode and
		// web-link checks.
		string? sentryWebLinkBase = WebLinkBase.Resolve(builder.Configuration);
		Uri.TryCreate(builder.Configuration["Sentry:Dsn"], UriKind.Absolute, out var sentryDstUri);
		// An unparseable or missing DSN leaves sentryDstUri null, which counts as not loopback.
		bool sentryDsnIsLoopback = sentryDstUri?.IsLoopback == true;
		// With a loopback DSN, dev mode is not passed on and no web link base is given, so a local
		// Sentry receiver can be used during development.
		if (!SentryExportPolicy.ShouldRegisterSdk(builder.Configuration["UseSentry"], false, devMode && !sentryDsnIsLoopback, Environment.GetEnvironmentVariable("SELTAVAN_DISABLE_SENTRY"), sentryDsnIsLoopback ? null : sentryWebLinkBase, false))
		{
			// Overrides any UseSentry=TRUE written into appsettings.json.
			builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
			{
				["UseSentry"] = "FALSE",
			});
		}
		else
		{
			builder.WebHost.UseSentry(options =>
			{
				options.Release = ServerSentryRelease.Current;

				// Backstop against credentials in user-derived exception messages and breadcrumb payloads.
				options.SetBeforeSend(ServerSentryScrubber.ScrubEvent);
				options.SetBeforeSendTransaction(ServerSentryScrubber.ScrubTransaction);
				options.SetBeforeSendLog(ServerSentryScrubber.ScrubLog);
			});
		}

		ConfigureLog4Net.Configure(builder.Configuration);

		// Add services to the container.
		builder.Services.AddRazorComponents();
		builder.Services.AddSignalR(hubOptions =>
		{
			// Null removes the per-message receive limit, so the hub accepts messages of any size.
			hubOptions.MaximumReceiveMessageSize = null;
		});

		builder.Services.AddSingleton<StaticSeltavanResourcesService>(services =>
		{
			return StaticSeltavanResourcesService.Initialize(builder.Configuration, services.GetRequiredService<ILogger<StaticSeltavanResourcesService>>());
		});

		// Response compression for HTTP API (JSON) and static files (JS, CSS)
		builder.Services.AddResponseCompression(opts =>
		{
			// Compression over HTTPS is enabled explicitly, because it is off by default.
			opts.EnableForHttps = true;
			opts.Providers.Add<BrotliCompressionProvider>();
			opts.Providers.Add<GzipCompressionProvider>();
		});
		builder.Services.Configure<BrotliCompressionProviderOptions>(opts =>
		{
			// Fastest keeps CPU cost per response low, at the price of a lower compression ratio.
			opts.Level = CompressionLevel.Fastest;
		});
		builder.Services.Configure<GzipCompressionProviderOptions>(opts =>
		{
			opts.Level = CompressionLevel.Fastest;
		});

		var keyStorePath = builder.Configuration["KeyStore"] ?? "";
		// These checks fail startup before anything is built, because data-protection keys
		// persisted here would otherwise be lost or unwritable.
		if (string.IsNullOrWhiteSpace(keyStorePath))
			throw new Exception("KeyStore is not set in appsettings.json");
		if (!Directory.Exists(keyStorePath))
			throw new Exception("KeyStore directory does not exist: " + keyStorePath);
		builder.Services.AddDbContext<AppDbContext>(options =>
			options.UseInMemoryDatabase("AppDb"));
		builder.Services.AddIdentityCore<AppUser>()
			.AddRoles<IdentityRole>()
			.AddEntityFrameworkStores<AppDbContext>();

		builder.Services
			.AddDataProtection()
			.PersistKeysToFileSystem(new DirectoryInfo(keyStorePath))
			.SetApplicationName("PririDex.Server")
			.SetDefaultKeyLifetime(TimeSpan.FromDays(365));

		builder.Services.AddSingleton<ITextCleanupService, TextCleanupService>();

		builder.Services.AddHttpClient("InstallerCache", client => client.Timeout = TimeSpan.FromMinutes(15));
		builder.Services.AddSingleton<InstallerCacheService>();

		// LLM API: availability, API-key storage, schema, lookup and query services.
		builder.Services.AddSingleton<LlmApiAvailability>();
		builder.Services.AddSingleton<ILlmDatabaseConnectionFactory, LlmDatabaseConnectionFactory>();
		builder.Services.AddSingleton<ILlmApiKeySchemaProvisioner, LlmApiKeySchemaProvisioner>();
		builder.Services.AddSingleton<ILlmApiKeyStore, LlmApiKeyStore>();
		builder.Services.AddSingleton<ILlmUserGroupReader, LlmUserGroupReader>();
		builder.Services.AddSingleton<ILlmClassRightsProvider, LlmClassRightsProvider>();
		builder.Services.AddSingleton<ILlmSchemaService, LlmSchemaService>();
		builder.Services.AddSingleton<ILlmProfileCardService, LlmProfileCardService>();
		builder.Services.AddSingleton<ILlmLookupService, LlmLookupService>();
		// The interfaces forward to the concrete singletons so both resolve to one instance.
		builder.Services.AddSingleton<LlmQueryValidator>();
		// Registering the interface as a factory over the concrete type shares one instance. A
		// second AddSingleton<I, T> would create a separate object with its own state.
		builder.Services.AddSingleton<ILlmQueryValidator>(services => services.GetRequiredService<LlmQueryValidator>());
		builder.Services.AddSingleton<LlmQueryTranslator>();
		builder.Services.AddSingleton<ILlmQueryTranslator>(services => services.GetRequiredService<LlmQueryTranslator>());
		builder.Services.AddSingleton<ILlmBridgeCorrelationRegistry, LlmBridgeCorrelationRegistry>();
		builder.Services.AddSingleton<ILlmQueryBridge, LlmSignalRQueryBridge>();
		builder.Services.AddSingleton<ILlmQuerySqlExecutor, LlmQuerySqlExecutor>();
		builder.Services.AddSingleton<ILlmQueryAdmissionGate, LlmQueryAdmissionGate>();
		builder.Services.AddSingleton<ILlmQueryService, LlmQueryService>();
		builder.Services.AddLlmAggregateServices();

		// LLM client registration, liveness, resolution, open-view routing and tool dispatch.
		builder.Services.AddSingleton<ILlmClientRegistrationSource, LlmHubClientRegistrationSource>();
		builder.Services.AddSingleton<ILlmClientLivenessProbe, LlmClientLivenessProbe>();
		builder.Services.AddSingleton<ILlmClientResolver, LlmClientResolver>();
		builder.Services.AddSingleton<ILlmOpenViewTransport, LlmOpenViewTransport>();
		builder.Services.AddSingleton<ILlmOpenViewService, LlmOpenViewService>();
		builder.Services.AddSingleton<ISeltavanToolDispatcher, SeltavanToolDispatcher>();

		// AI chat services, configured from the host configuration.
		builder.Services.AddAiChat(builder.Configuration);

		// Shared clock for time-dependent services.
		builder.Services.AddSingleton(TimeProvider.System);

		// LLM authentication and API-key schema initialization.
		builder.Services.AddSingleton<ILlmAuthService, LlmAuthService>();
		builder.Services.AddHostedService<LlmApiKeySchemaInitializer>();

		// QR code login: availability, database access, schema, code store, authentication gateway and
		// login service.
		builder.Services.AddSingleton<QrLoginAvailability>();
		builder.Services.AddSingleton<IQrLoginDatabaseConnectionFactory, QrLoginDatabaseConnectionFactory>();
		builder.Services.AddSingleton<IQrLoginSchemaProvisioner, QrLoginSchemaProvisioner>();
		builder.Services.AddSingleton<IQrLoginCodeStore, QrLoginCodeStore>();
		builder.Services.AddSingleton<IQrLoginAuthenticationGateway, QrLoginAuthenticationGateway>();
		builder.Services.AddSingleton<IQrLoginService, QrLoginService>();
		builder.Services.AddHostedService<QrLoginSchemaInitializer>();

		// Password reset: availability, code store, rate limiter, user lookup, mail rendering, dispatch and
		// the background mail queue, and the reset service.
		builder.Services.AddSingleton<PasswordResetAvailability>();
		builder.Services.AddHostedService<PasswordResetAvailabilityInitializer>();
		builder.Services.AddSingleton<PasswordResetCodeStore>();
		builder.Services.AddSingleton<PasswordResetRateLimiter>();
		builder.Services.AddSingleton<IPasswordResetUserLookup, PasswordResetUserLookup>();
		// This is driven by the --devmode argument only, not by the Development environment.
		builder.Services.AddSingleton(new PasswordResetMailOptions(devModeArg));
		builder.Services.AddSingleton<PasswordResetMailRenderer>();
		builder.Services.AddSingleton<IClientCoreXmlGateway, ClientCoreXmlGateway>();
		builder.Services.AddSingleton<IPasswordResetMailDispatcher, ClientCoreMailDispatcher>();
		builder.Services.AddSingleton<PasswordResetMailSender>();
		builder.Services.AddSingleton<IPasswordResetMailJobQueue>(provider => provider.GetRequiredService<PasswordResetMailSender>());
		// This resolves the same singleton, so the queue that callers enqueue into is the instance
		// the hosted service drains.
		builder.Services.AddHostedService<PasswordResetMailSender>(provider => provider.GetRequiredService<PasswordResetMailSender>());
		builder.Services.AddSingleton<IPasswordResetService, PasswordResetService>();

		// View dialog schema provisioning.
		builder.Services.AddSingleton<IViewDialogSchemaProvisioner, ViewDialogSchemaProvisioner>();
		builder.Services.AddHostedService<ViewDialogSchemaInitializer>();

		// Class lock schema provisioning.
		builder.Services.AddSingleton<IClassLockSchemaProvisioner, ClassLockSchemaProvisioner>();
		builder.Services.AddHostedService<ClassLockSchemaInitializer>();

		// WebStyles migration bridge and hosted migration service.
		builder.Services.AddSingleton<IWebStylesMigrationBridge, WebStylesMigrationBridge>();
		builder.Services.AddHostedService<WebStylesMigrationService>();

		builder.Services.Configure<IISServerOptions>(options =>
		{
			// Keep this equal to the Kestrel limit so request size limits don't depend on the
			// hosting model.
			options.MaxRequestBodySize = 134217728L;
		});

		builder.Services.AddControllers();
		builder.Services.AddCors(CorsPolicyRegistration.Configure);

		// Swagger/OpenAPI: default off; EnableSwagger in configuration switches it on.
		bool enableSwagger = (builder.Configuration["EnableSwagger"] ?? "").ToUpper().StartsWith("T");
		if (enableSwagger)
		{
			builder.Services.AddEndpointsApiExplorer();
			builder.Services.AddSwaggerGen(c =>
			{
				c.SwaggerDoc("v1", new OpenApiInfo { Title = "PririDexAPI", Version = "v1" });
				// When several actions share a route and verb, only the first is documented, so
				// Swagger generation doesn't fail.
				c.ResolveConflictingActions(apiDescriptions => apiDescriptions.First());
			});
		}

		var app = builder.Build();

		// Force singleton instantiation now so the resources service is initialized before any request.
		app.Services.GetRequiredService<StaticSeltavanResourcesService>();

		// Honor forwarded headers from known proxies.
		app.UseForwardedHeaders(KnownProxyConfiguration.Create(builder.Configuration, app.Logger));

		app.UseMiddleware<SecurityHeadersMiddleware>();

		if (string.IsNullOrEmpty(sentryWebLinkBase))
			app.Logger.LogWarning("Report deep links are disabled because SeltavanConfiguration:PublicBaseUrl is empty and SeltavanConfiguration:SignalRHub is not an absolute HTTP URL.");
		else
			WebLinkBase.WarnIfNotPublic(app.Logger, sentryWebLinkBase);

		string? readOnlyLoginWarning = LlmDatabaseConnectionFactory.GetMissingReadOnlyLoginWarning(builder.Configuration);
		if (readOnlyLoginWarning != null)
			app.Logger.LogWarning("{Message}", readOnlyLoginWarning);

		string? hubUrlWarning = HttpsHubUrlWarning.Get(builder.Configuration["urls"], builder.Configuration["SeltavanConfiguration:SignalRHub"]);
		if (hubUrlWarning != null)
			app.Logger.LogWarning("{Message}", hubUrlWarning);

		string? allowedHostsWarning = AllowedHostsWarning.Get(builder.Configuration["AllowedHosts"], app.Environment.IsDevelopment());
		if (allowedHostsWarning != null)
			app.Logger.LogWarning("{Message}", allowedHostsWarning);

		// This uses the same registry root as Register above. It runs even if --devmode was not
		// given.
		app.Lifetime.ApplicationStopping.Register(() => DevProcessRegistry.Unregister("Software\\Northwind Systems\\PririDex\\DevProcesses"));

		// Mount point under which the API is served; blank disables the prefix.
		// Must register before Map* so request routing strips it before endpoints run.
		string apiPrefix = builder.Configuration["Routing:ApiPrefix"] ?? "WebApi";
		if (!string.IsNullOrWhiteSpace(apiPrefix))
			app.UsePathBase("/" + apiPrefix.Trim('/'));

		app.UseMiddleware<LlmTokenContainmentMiddleware>();
		// PathBase is already stripped at this point, so routes match without the API prefix.
		app.UseRouting();
		app.UseCors();
		// Advertise HTTP/3 when Routing:AdvertiseHttp3 is enabled.
		if (advertiseHttp3)
		{
			app.Use((context, next) =>
			{
				// Only port 443 is advertised, whatever port Kestrel actually listens on. Clients
				// try HTTP/3 on that port.
				context.Response.Headers.AltSvc = "h3=\":443\"";
				return next(context);
			});
		}
		// Request-timing span for every request.
		app.UseMiddleware<RequestTimingMiddleware>();

		// Response compression - must be registered before UseStaticFiles and endpoints to compress both API and static file responses
		app.UseResponseCompression();

		// Seed data on every startup.
		await using var scope = app.Services.CreateAsyncScope();
		// Runs before any middleware has seen a request but after the pipeline is assembled, so
		// the seed data is present for the first request. The scope is held until Main returns; if
		// seeding throws, the host never starts.
		await SeedData.InitializeAsync(scope.ServiceProvider);

		// Outside development, unhandled exceptions go to UnexpectedErrorHandler and HSTS is enabled.
		if (!app.Environment.IsDevelopment())
		{
			// This is registered after seeding, so seeding failures bypass it and end startup
			// instead.
			app.UseExceptionHandler(new ExceptionHandlerOptions { ExceptionHandler = UnexpectedErrorHandler.HandleAsync });
			app.UseHsts();
		}
		app.UseMiddleware<ClientDisconnectMiddleware>();

		if (enableSwagger)
		{
			app.UseSwagger();
			app.UseSwaggerUI(c => c.SwaggerEndpoint("./v1/swagger.json", "PririDexAPI v1"));
		}

		app.UseHttpsRedirection();
		app.UseStaticFiles();
		app.UseAntiforgery();

		app.MapControllers();
		app.MapRazorComponents<App>();
		app.MapHub<SeltavanClientHub>("/samtechub", options =>
		{
			// No buffering on the connection; the send timeout is raised from the 30s default to 300s for
			// long-running operations.
			options.ApplicationMaxBufferSize = 0;
			options.TransportMaxBufferSize = 0;
			options.TransportSendTimeout = TimeSpan.FromSeconds(300);
		});

		ConfigureLog4Net.StartupEnded();

		app.Run();
	}
}
