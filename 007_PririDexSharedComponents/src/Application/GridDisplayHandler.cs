/*
 * Declares the option sets used by the application shell as enums, of which only ProfileCardMode
 * is a flag set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Sentry;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Api.Objects;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.DisplaySettings.Columns;
using PririDex.SharedComponents.Loading;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Text.Json;
using Telerik.Blazor.Components;
using Telerik.Blazor.Components.Editor;
using static System.Net.WebRequestMethods;

namespace PririDex.SharedComponents.Application
{
	/// <summary>
	/// Each value is a distinct bit, so modes combine: ProfileCard | Viewer is 3, and None means no
	/// bit is set.
	/// </summary>
	[Flags]
	public enum ProfileCardMode
	{
		None = 0,
		ProfileCard = 1,
		Viewer = 2,
		Scheduler = 4
	}

	public enum MobileHeaderButtonEnum
	{
		Grid = 0,
		Up = 1,
		Down = 2,
		ProfileCard = 3,
		LinkList = 4,
		Viewer = 5,
		Geo = 6,
		Mandant = 7,
		Back = 8,
		Edit = 9,
		Menu = 10,
		UploadMenu = 11
	}

	/// <summary>
	/// The members after None take 1, 2 and 3 in declaration order, so inserting or reordering
	/// members changes their numbers.
	/// </summary>
	internal enum MenuScriptTarget
	{
		None = 0,
		ProfileCard,
		Selection,
		CurrentUser
	}

	/// <summary>
	/// The members after None are numbered 1 to 7 in declaration order.
	/// </summary>
	internal enum GridPrintGuard
	{
		None = 0,
		TrashView,
		NoProfileCard,
		ProfileCardUpdating,
		MobilePlatform,
		NoClientCore,
		ExportRunning,
		CardOutsideSelection
	}
}
