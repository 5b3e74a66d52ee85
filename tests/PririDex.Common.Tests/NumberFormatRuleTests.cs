/*
 * Tests how a column's number mask is used in the grid. A mask is turned into a composite format
 * string, or into an empty string when it cannot be used. Only real number patterns on suitable
 * control types count as grid number formats. Cell text is accepted as a number only when it is
 * purely numeric, and cells and sums are then rendered in the current culture.
 */
using System.Globalization;
using System.Text.Json;
using PririDex.Common.Database;

namespace PririDex.Common.Tests;

/// <summary>Rules for showing and summing NUMBER cells with the column's number mask.</summary>
public class NumberFormatRuleTests
{
    [Theory]
    [InlineData("0.00", "{0:0.00}")]
    [InlineData(" 0.0% ", "{0:0.0}%")]
    [InlineData("{0:n2} €", "{0:n2} €")]
    [InlineData("{0:0.00", "")]
    [InlineData("", "")]
    public void MaskBecomesACompositeFormat(string mask, string expected)
    {
        // A bare mask is wrapped as "{0:mask}" and a trailing "%" is moved outside the braces
        // after trimming. A mask that is already composite stays as it is. An unbalanced brace or
        // an empty mask gives "".
        Assert.Equal(expected, NumberFormatHelper.ToDisplayFormat(mask));
    }

    [Theory]
    [InlineData("0.00", 0, true)]
    [InlineData("#,##0", 0, true)]
    [InlineData("0.00", 13, false)]
    [InlineData("0.00", 24, false)]
    [InlineData("tel", 0, false)]
    [InlineData("TEXT", 0, false)]
    public void OnlyNumberPatternsAreGridFormats(string mask, int controlType, bool expected)
    {
        // Control types 13 and 24 are refused even with a valid number pattern, so the control
        // type is checked as well as the mask.
        Assert.Equal(expected, NumberFormatHelper.IsGridNumberFormat(mask, controlType));
    }

    [Theory]
    [InlineData("1.234,5", false, true, 1234.5)]
    [InlineData("1.5", true, true, 1.5)]
    [InlineData("-3", false, true, -3)]
    [InlineData("3-", false, false, 0)]
    [InlineData("12 kg", false, false, 0)]
    public void CellTextCountsOnlyWhenPurelyNumeric(string text, bool dotDecimal, bool numeric, double expected)
    {
        // With dotDecimal false, "1.234,5" reads dots as grouping and the comma as the decimal
        // point, giving 1234.5. A trailing minus or unit text fails and leaves the value at 0.
        Assert.Equal(numeric, NumericTextSortValue.TryParse(text, dotDecimal, out var value));
        Assert.Equal(expected, value);
    }

    [Fact]
    public void CellsRenderWithTheMaskAndLeaveOtherTextAlone()
    {
        var previous = CultureInfo.CurrentCulture;
        // FormatCell and FormatSum follow the current culture. The culture is set to German here
        // and put back in the finally block so other tests are not affected.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            using var json = JsonDocument.Parse("[2.5, \"7,25\", \"12 kg\", null]");
            var cells = json.RootElement.EnumerateArray().Select(cell => NumberFormatHelper.FormatCell(cell, "{0:0.00}", false));

            // The number 2.5 is rendered through the mask as "2,50". The non-numeric "12 kg" is
            // passed through unchanged, and a JSON null becomes "".
            Assert.Equal(["2,50", "7,25", "12 kg", ""], cells);
            // With no format the sum gets group separators and two decimals. A given format is
            // used as it stands.
            Assert.Equal("1.234,50", NumberFormatHelper.FormatSum(1234.5, null));
            Assert.Equal("1234,5 %", NumberFormatHelper.FormatSum(1234.5, "{0:0.0} %"));
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }
}
