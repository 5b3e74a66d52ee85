using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace PririDex.SharedComponents.DisplaySettings.Columns
{
	/// <summary>
	/// The date/time format choices of a date column, in the order DateTimeFormatHelper lists them.
	/// The Description is "Format:" followed by the value stored in the column settings, which
	/// DateTimeFormatHelper turns into a pattern.
	/// </summary>
	public enum DateTimeFormat
	{
		[Display(Name = "Datum und Uhrzeit")]
		[Description("Format:Datum und Uhrzeit")]
		DateTime,
		[Display(Name = "Datum")]
		[Description("Format:Datum")]
		Date,
		[Display(Name = "Uhrzeit")]
		[Description("Format:Uhrzeit")]
		Time,
		[Display(Name = "Benutzerdefiniert")]
		[Description("Format:Benutzerdefiniert")]
		CustomFormat,
		[Display(Name = "Jahre")]
		[Description("Format:Jahre")]
		Jahre,
		[Display(Name = "Monate")]
		[Description("Format:Monate")]
		Monate,
		[Display(Name = "ddd dd.MM.yyyy HH:mm:ss")]
		[Description("Format:ddd dd.MM.yyyy HH:mm:ss")]
		ddd_dd_MM_yyyy_HH_mm_ss,
		[Display(Name = "ddd dd.MM.yyyy HH:mm")]
		[Description("Format:ddd dd.MM.yyyy HH:mm")]
		ddd_dd_MM_yyyy_HH_mm,
		[Display(Name = "ddd dd.MM.yy HH:mm:ss")]
		[Description("Format:ddd dd.MM.yy HH:mm:ss")]
		ddd_dd_MM_yy_HH_mm_ss,
		[Display(Name = "ddd dd.MM.yy HH:mm")]
		[Description("Format:ddd dd.MM.yy HH:mm")]
		ddd_dd_MM_yy_HH_mm,
		[Display(Name = "dddd dd.MM.yyyy HH:mm:ss")]
		[Description("Format:dddd dd.MM.yyyy HH:mm:ss")]
		dddd_dd_MM_yyyy_HH_mm_ss,
		[Display(Name = "dddd dd.MM.yyyy HH:mm")]
		[Description("Format:dddd dd.MM.yyyy HH:mm")]
		dddd_dd_MM_yyyy_HH_mm,
		[Display(Name = "dd.MM.yyyy HH:mm:ss")]
		[Description("Format:dd.MM.yyyy HH:mm:ss")]
		dd_MM_yyyy_HH_mm_ss,
		[Display(Name = "dd.MM.yyyy HH:mm")]
		[Description("Format:dd.MM.yyyy HH:mm")]
		dd_MM_yyyy_HH_mm,
		[Display(Name = "dd.MM.yy HH:mm:ss")]
		[Description("Format:dd.MM.yy HH:mm:ss")]
		dd_MM_yy_HH_mm_ss,
		[Display(Name = "dd.MM.yy HH:mm")]
		[Description("Format:dd.MM.yy HH:mm")]
		dd_MM_yy_HH_mm,
		[Display(Name = "ddd dd.MM.yyyy")]
		[Description("Format:ddd dd.MM.yyyy")]
		ddd_dd_MM_yyyy,
		[Display(Name = "dddd dd.MM.yyyy")]
		[Description("Format:dddd dd.MM.yyyy")]
		dddd_dd_MM_yyyy,
		[Display(Name = "dd.MM.yyyy")]
		[Description("Format:dd.MM.yyyy")]
		dd_MM_yyyy,
		[Display(Name = "ddd dd.MM.yy")]
		[Description("Format:ddd dd.MM.yy")]
		ddd_dd_MM_yy,
		[Display(Name = "dddd dd.MM.yy")]
		[Description("Format:dddd dd.MM.yy")]
		dddd_dd_MM_yy,
		[Display(Name = "dd.MM.yy")]
		[Description("Format:dd.MM.yy")]
		dd_MM_yy,
		[Display(Name = "yyyy")]
		[Description("Format:yyyy")]
		yyyy,
		[Display(Name = "MMMM")]
		[Description("Format:MMMM")]
		MMMM,
		[Display(Name = "MMM")]
		[Description("Format:MMM")]
		MMM,
		[Display(Name = "dddd")]
		[Description("Format:dddd")]
		dddd,
		[Display(Name = "ddd")]
		[Description("Format:ddd")]
		ddd,
		[Display(Name = "HH:mm:ss")]
		[Description("Format:HH:mm:ss")]
		HH_mm_ss,
		[Display(Name = "HH:mm")]
		[Description("Format:HH:mm")]
		HH_mm,
		[Display(Name = "mm:ss")]
		[Description("Format:mm:ss")]
		mm_ss,
		[Display(Name = "Kalenderwoche")]
		[Description("Format:Kalenderwoche")]
		Kalenderwoche,
		[Display(Name = "Fälligkeit")]
		[Description("Format:Fälligkeit")]
		Faelligkeit,
		[Display(Name = "Tage seit")]
		[Description("Format:Tage seit")]
		TageSeit,
		[Display(Name = "Tage bis")]
		[Description("Format:Tage bis")]
		TageBis
	}
}
