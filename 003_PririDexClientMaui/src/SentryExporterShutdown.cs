/*
 * Shuts the Sentry SDK down and throws InvalidOperationException if it still reports being
 * enabled.
 */
using System;
using Sentry;

namespace PririDex.ClientMaui
{
	internal static class SentryExporterShutdown
	{
		public static void CloseAndVerifyDisabled()
		{
			SentrySdk.Close();

			if (SentrySdk.IsEnabled)
			{
				throw new InvalidOperationException(
					"The managed Sentry exporter remained enabled after shutdown.");
			}
		}
	}
}
