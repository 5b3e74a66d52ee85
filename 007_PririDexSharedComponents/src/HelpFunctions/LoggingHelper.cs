/*
 * Times debug-level UI actions: a start writes a GUID-prefixed log line, records its start time
 * and arms a DOM mutation observer whose callback, EndLoggerAsync, ends the action and reports the
 * elapsed time. View-opening messages also start a BaCop task, which that callback or a 30-second
 * timer stops.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using PririDex.Common.BaCop;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.SharedComponents.Controls;

namespace PririDex.SharedComponents.HelpFunctions;

public abstract class LoggingHelper
{
	private const int ViewOpenTaskTimeoutSeconds = 30;

	private static ConcurrentDictionary<string, DateTime> _dateTimes = new();
	private static ConcurrentDictionary<string, BaCopTask> _baCopTasks = new();

	public static async Task StartLoggerAsync(MemoryLogger logger, IAccountManagement stateProvider, ISeltavanClientClient client, string text, string[] selectors)
	{
		if (!logger.IsEnabled(LogLevel.Debug))
			return;

		if (stateProvider.MutationObserver is not SmMutationObserver mutationObserver)
			return;

		var originalText = text;
		// The GUID keeps repeated messages apart, since both static maps are keyed by this text.
		text = $"{Guid.NewGuid()}|{text}";
		_dateTimes.TryAdd(text, DateTime.Now);
		logger.Log(LogLevel.Debug, text, null);

		if (originalText.StartsWith("*View öffnen '"))
		{
			// View-Aufrufe starten zusätzlich einen BaCop-Task.
			var viewName = originalText[14..];
			// For example, "*View öffnen 'Kunden' (neu)" yields Kunden: the 14-character prefix is
			// cut off and the name ends at the next quote.
			if (viewName.IndexOf("'", StringComparison.Ordinal) > -1)
				viewName = viewName[..viewName.IndexOf("'", StringComparison.Ordinal)];

			var baCopTask = BacopHelper.AddTask(stateProvider, client, originalText, $"1e5d4d6e17e844f09445518de25fd1ab|{viewName}", true);
			_baCopTasks.TryAdd(text, baCopTask);
			_ = StopTaskAfterTimeoutAsync(text);
		}

		await mutationObserver.CreateMutationObserverAsync(selectors, EndLoggerAsync, text);
	}

	private static async Task StopTaskAfterTimeoutAsync(string text)
	{
		// Wenn der DOM nie wieder andere Logging-Zeilen trigger, bleibt der BaCop-Task
		// nicht offen.
		await Task.Delay(TimeSpan.FromSeconds(ViewOpenTaskTimeoutSeconds));

		// Only the first of this timer and EndLoggerAsync to remove the entry calls Stop; a later
		// end message then carries no duration.
		if (_baCopTasks.TryRemove(text, out var baCopTask))
		{
			baCopTask.Stop();
			_dateTimes.TryRemove(text, out _);
		}
	}

	private static async Task EndLoggerAsync(string text, IAccountManagement stateProvider)
	{
		if (stateProvider.Logger == null)
			return;

		var logger = stateProvider.Logger;
		if (!logger.IsEnabled(LogLevel.Debug))
			return;

		logger.EndAction(text);

		if (_baCopTasks.TryRemove(text, out var baCopTask))
		{
			baCopTask.Stop();
		}

		// A start 2.35 s ago for "*View öffnen 'Kunden'" becomes "View öffnen 'Kunden': 2.25
		// Sekunden", with the current culture's decimal separator.
		if (_dateTimes.TryRemove(text, out var dateTime))
		{
			if (text.IndexOf("|", StringComparison.Ordinal) > -1)
				text = text.Split("|")[1];

			var diff = DateTime.Now - dateTime;
			if (text.Length > 1)
				text = text[1..];
			// Bilder müssen nachgeladen werden. Mit -100ms korrigiert, da die bis zur message bereits mehrere Sekunden vergangen sind.
			text += ": " + (diff.TotalSeconds - 0.1).ToString("0.00") + " Sekunden";
		}

		// Without a start time the message keeps its first character and gets no duration.
		if (text.IndexOf("|", StringComparison.Ordinal) > -1)
			text = text.Split("|")[1];
		await stateProvider.NotifyAsync(stateProvider, text);
		await PririDex.Infrastructure.Data.Helper.UploadLogging(logger, stateProvider); //benötigt, wenn Home oder Window geöffnet wird

	}
}
