/*
 * Tracks whether the app is online. When offline mode is available, IsOnline is first guessed from
 * the platform's network-access level and then overwritten by the result of a short HEAD probe,
 * and both steps repeat on every connectivity change. Otherwise IsOnline is simply set to true.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Networking;
using PririDex.Common.Infrastructure;
using PririDex.Common.Models.Identity;
using System.Net.Http;

namespace PririDex.ClientMaui
{
	public class MauiConnectionStatus : IConnectionStatus
	{

		/// <summary>
		/// Shared by all instances and probes; the 5-second timeout limits how long a probe can run
		/// before it counts as offline.
		/// </summary>
		private static readonly HttpClient _httpClient = new HttpClient
		{
			Timeout = TimeSpan.FromSeconds(5)
		};

		public MauiConnectionStatus()
		{
			if (OfflineModeHelper.OfflineModeAvailable)
			{
				Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

				var access = Connectivity.Current.NetworkAccess;

				// Local, Internet and ConstrainedInternet count as online for the first guess, and
				// any other level counts as offline.
				if (access == NetworkAccess.Local ||
					access == NetworkAccess.Internet ||
					access == NetworkAccess.ConstrainedInternet)
				{
					IsOnline = true;
				}
				else
				{
					IsOnline = false;
				}

				UpdateStatusAsync();
			}
			else
			{
				// No event is subscribed and no probe runs, so IsOnline stays true unless a caller
				// uses the public setter.
				IsOnline = true;
			}
		}



		public bool IsOnline { get; set; }

		private void Connectivity_ConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
		{
			var access = e.NetworkAccess;

			if (access == NetworkAccess.Local ||
				access == NetworkAccess.Internet ||
				access == NetworkAccess.ConstrainedInternet)
			{
				IsOnline = true;
			}
			else
			{
				IsOnline = false;
			}

			UpdateStatusAsync();
		}

		public async Task UpdateStatusAsync()
		{
			IsOnline = await HasWorkingInternetAsync();
		}

		private static async Task<bool> HasWorkingInternetAsync()
		{
			try
			{
				using var request = new HttpRequestMessage(
					HttpMethod.Head,
					"https://www.gstatic.com/generate_204");

				using var response = await _httpClient.SendAsync(request);

				// Any non-2xx response gives false, and a timeout or other exception also gives
				// false.
				return response.IsSuccessStatusCode;
			}
			catch
			{
				return false;
			}
		}
	}
}
