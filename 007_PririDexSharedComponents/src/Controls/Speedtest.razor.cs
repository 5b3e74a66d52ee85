using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.SharedComponents.DisplaySettings;
using System.Net.Http.Json;
using System.Runtime;

namespace PririDex.SharedComponents.Controls
{
	/// <summary>
	/// Phases run in numeric order from preparation through download to upload.
	/// </summary>
	public enum SpeedtestPhase
	{
		Preparing = 0,
		Download = 1,
		Upload = 2
	}

	/// <summary>
	/// Semantik eines Testdurchlaufs im schrittbasierten Speedtest. Die
	/// Fortschrittsanzeige (Tempo, MB, Zeit) berücksichtigt nur DownloadProbe /
	/// UploadProbe und damit ausschließlich Nettoübertragung.
	/// </summary>
	public enum SpeedtestStepKind
	{
		/// <summary>Aufwärmen: TCP/TLS/Proxy. Nicht mitgezählt.</summary>
		Warmup = 0,
		/// <summary>Messender Download-Schritt. Mitgezählt.</summary>
		DownloadProbe = 1,
		/// <summary>Dichtungs-Download (ACK-Rhythmus). Nicht in Gesamt.</summary>
		Download = 2,
		/// <summary>Messender Upload-Schritt. Mitgezählt.</summary>
		UploadProbe = 3,
		/// <summary>Dichtungs-Upload (ACK-Rhythmus). Nicht in Gesamt.</summary>
		Upload = 4
	}
}
