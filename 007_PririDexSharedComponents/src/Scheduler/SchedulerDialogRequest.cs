using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using PririDex.Common.Dialog;
using PririDex.Common.Logging;

namespace PririDex.SharedComponents.Scheduler;

/// <summary>
/// A modal dialog request.
/// </summary>
public sealed record SchedulerDialogRequest(
    int MessageId,
    MessageType MessageType,
    MessageBoxButtons Buttons,
    IReadOnlyList<string>? Parameters = null);
