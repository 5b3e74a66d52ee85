/*
 * Three horizontal alignment values, Left, Center and Right, numbered 0 to 2, each with a German
 * display name.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using NCalc;
using System.ComponentModel.DataAnnotations;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.DisplaySettings.Columns
{
	public enum AlignEnum
	{
		[Display(Name = "Links")]
		Left = 0,
		[Display(Name = "Mitte")]
		Center = 1,
		[Display(Name = "Rechts")]
		Right = 2
	}
}
