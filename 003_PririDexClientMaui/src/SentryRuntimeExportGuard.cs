/*
 * Keeps Sentry export on only while each pending API address passes the supplied predicate. The
 * first rejected address stops the exporters and turns export off for good.
 */
using System;
using PririDex.Common.Models.Identity;

namespace PririDex.ClientMaui
{
	internal sealed class SentryRuntimeExportGuard
	{
		private readonly Func<string, bool> _endpointPermitsExport;
		private readonly Action _stopExporters;
		private bool _allowsExport;
		private bool _isSubscribed;
		private readonly object _sync = new object();

		public SentryRuntimeExportGuard(
			bool initiallyAllowsExport,
			Func<string, bool> endpointPermitsExport,
			Action stopExporters)
		{
			_allowsExport = initiallyAllowsExport;
			_endpointPermitsExport = endpointPermitsExport;
			_stopExporters = stopExporters;
		}

		public bool AllowsExport
		{
			get
			{
				lock (_sync)
				{
					return _allowsExport;
				}
			}
		}

		public void Subscribe()
		{
			lock (_sync)
			{
				// Nothing is attached when export starts disallowed, and the flag stops repeated
				// calls from attaching the handler twice.
				if (!_allowsExport || _isSubscribed)
				{
					return;
				}

				ConfigurationHelper.ApiAddressChanging += ObservePendingApiAddress;
				_isSubscribed = true;
			}
		}

		public void ObservePendingApiAddress(string pendingApiAddress)
		{
			lock (_sync)
			{
				// Once export is off, later addresses are ignored, so the stop callback runs at
				// most once.
				if (!_allowsExport || _endpointPermitsExport(pendingApiAddress))
				{
					return;
				}

				_stopExporters();
				_allowsExport = false;
			}
		}
	}
}
