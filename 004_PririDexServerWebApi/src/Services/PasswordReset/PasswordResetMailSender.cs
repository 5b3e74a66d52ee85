/*
 * Runs a background worker that owns a bounded in-memory queue of reset mail jobs. Request
 * handlers add jobs through TryEnqueue, and the single reader loop in ExecuteAsync takes them in
 * order. For each job it looks up the user, issues a code, renders the mail, optionally writes a
 * local copy, and hands the mail to the dispatcher if the code is still current. Each job runs
 * under its own timeout, and its failures are logged rather than rethrown, so one bad job does not
 * stop the loop. StopAsync closes the queue and gives the worker a bounded time to drain before
 * the host cancels it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PririDex.Server.WebApi.Services.PasswordReset;

/// <summary>
/// The single consumer of the mail queue. Everything that can be slow
/// happens here: the user lookup, the template read, the spool write and
/// the mail dispatch. Methods run on this worker and may block freely.
/// </summary>
public sealed class PasswordResetMailSender : BackgroundService, IPasswordResetMailJobQueue
{
    /// <summary>
    /// The queue holds at most 100 jobs; further writes fail instead of waiting.
    /// </summary>
    internal const int Capacity = 100;
    internal const int JobTimeoutSeconds = 120;
    internal static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// With FullMode Wait, TryWrite returns false instead of waiting when the channel is full. That
    /// false result is how TryEnqueue reports a dropped job.
    /// </summary>
    private readonly Channel<PasswordResetMailJob> _channel = Channel.CreateBounded<PasswordResetMailJob>(
        new BoundedChannelOptions(Capacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true
        });

    private readonly IPasswordResetUserLookup _lookup;
    private readonly PasswordResetCodeStore _codes;
    private readonly PasswordResetMailRenderer _renderer;
    private readonly IPasswordResetMailDispatcher _dispatcher;
    private readonly PasswordResetMailOptions _options;
    private readonly IConfiguration _configuration;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<PasswordResetMailSender> _logger;

    public PasswordResetMailSender(
        IPasswordResetUserLookup lookup,
        PasswordResetCodeStore codes,
        PasswordResetMailRenderer renderer,
        IPasswordResetMailDispatcher dispatcher,
        PasswordResetMailOptions options,
        IConfiguration configuration,
        TimeProvider timeProvider,
        ILogger<PasswordResetMailSender> logger)
    {
        _lookup = lookup;
        _codes = codes;
        _renderer = renderer;
        _dispatcher = dispatcher;
        _options = options;
        _configuration = configuration;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Never blocks; returns false when the queue is full or has been completed by StopAsync.
    /// </summary>
    public bool TryEnqueue(PasswordResetMailJob job) => _channel.Writer.TryWrite(job);

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Completing the writer lets ReadAllAsync finish once the remaining jobs are read. The
        // worker then gets at most DrainTimeout (30 s) before base.StopAsync cancels the stopping
        // token.
        _channel.Writer.TryComplete();
        Task execution = ExecuteTask;
        if (execution is not null)
        {
            await Task.WhenAny(execution, Task.Delay(DrainTimeout, cancellationToken)).ConfigureAwait(false);
        }

        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Startup order matters: the outbound spool is swept before the
        // first dispatch so a new request's file is never removed.
        int removed = ClientCoreMailDispatcher.SweepStaleSpoolFiles(
            _configuration["SeltavanConfiguration:AppPath"], _timeProvider.GetUtcNow().UtcDateTime);
        if (removed > 0)
        {
            _logger.LogInformation("Password reset sender removed {Count} stale ClientCore spool files.", removed);
        }

        // Reads with CancellationToken.None, so the loop ends when the queue completes, not
        // through cancellation. The check below stops taking new jobs once stopping is requested.
        await foreach (PasswordResetMailJob job in _channel.Reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
        {
            if (stoppingToken.IsCancellationRequested) { break; }
            await ProcessAsync(job, stoppingToken).ConfigureAwait(false);
        }
    }

    internal async Task ProcessAsync(PasswordResetMailJob job, CancellationToken stoppingToken)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        try
        {
            // One 120 s budget covers the lookup, linked to host shutdown through the stopping
            // token.
            timeout.CancelAfter(TimeSpan.FromSeconds(JobTimeoutSeconds));
            PasswordResetLookupResult result = await _lookup.FindByEmailAsync(job.NormalizedEmail, timeout.Token).ConfigureAwait(false);
            if (result.Kind != PasswordResetLookupKind.Eligible || result.User is null)
            {
                _logger.LogInformation("Password reset request {RequestId}: no mail ({Kind}).", job.RequestId, result.Kind);
                return;
            }

            PasswordResetIssuedCode issued = _codes.Issue(result.User.ObjectId);
            // The expiry shown in the mail is the code lifetime in whole minutes; the cast drops
            // any fraction.
            RenderedMail mail = _renderer.Render(issued.Code, (int)PasswordResetCodeStore.CodeLifetime.TotalMinutes);

            if (_options.IsDevMode)
            {
                // The code and the rendered page leave the process only
                // through this file and only outside production.
                WriteMailDrop(job, mail);
            }

            // A newer request for the same user may have issued a fresh code while this job ran.
            // Sending this one would deliver a code that is no longer current.
            if (!_codes.IsCurrent(result.User.ObjectId, issued.Generation))
            {
                _logger.LogInformation("Password reset request {RequestId}: skipped, the code was replaced or expired.", job.RequestId);
                return;
            }

            // The dispatcher receives the timeout in seconds rather than the linked token.
            await _dispatcher.SendAsync(mail, result.User.Email.Trim(), job.RequestId, JobTimeoutSeconds).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
        {
            // The filter lets cancellation caused by shutdown propagate and end the worker loop.
            // Timeouts and every other error are only logged, so the next job still runs.
            _logger.LogError(exception, "Password reset request {RequestId}: processing failed.", job.RequestId);
        }
    }

    private void WriteMailDrop(PasswordResetMailJob job, RenderedMail mail)
    {
        string root = _configuration["SeltavanConfiguration:AppPath"] ?? ".\\";
        string folder = Path.Combine(root, "mail-outbox");
        Directory.CreateDirectory(folder);
        // The file name is the UTC time as yyyyMMddTHHmmssZ, a hyphen, and the request id as 32
        // hex digits. Files therefore sort by time and stay unique per request.
        string stamp = _timeProvider.GetUtcNow().UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        string name = stamp + "-" + job.RequestId.ToString("N") + ".html";
        // The subject is prepended as an HTML comment because the page itself carries no subject
        // line.
        File.WriteAllText(Path.Combine(folder, name), "<!-- Subject: " + mail.Subject + " -->" + Environment.NewLine + mail.Html);
    }
}
