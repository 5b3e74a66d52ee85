/*
 * Pins the value formats exchanged between client, server and desktop bridge.
 * CartWireValueConverter.FormatLegacyValue turns culture-formatted text of a given column type
 * into invariant round-trip text, and refuses ambiguous input with FormatException.
 * FormatInvariantValue writes row values without culture. Further tests cover enums read from
 * numbers or names, password redaction in logged payloads, memory-logger registration, and an
 * order-insensitive fingerprint of view-dialog settings.
 */
using System.Globalization;
using System.Text.Json;
using PririDex.Common.DisplaySettings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Grid;
using PririDex.Common.Serialization;

namespace PririDex.Common.Tests;

/// <summary>Rules for values that cross the wire between client, server and desktop bridge.</summary>
public class WireConverterRuleTests
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// German "3,5" and invariant "3.5" both give 3.5. Under the invariant culture (empty name),
    /// "3,5" still becomes 3.5, and exponent text 1e3 becomes 1000.
    /// </summary>
    [Theory]
    [InlineData("3,5", "de-DE", "3.5")]
    [InlineData("3.5", "de-DE", "3.5")]
    [InlineData("3,5", "", "3.5")]
    [InlineData("1e3", "", "1000")]
    public void LegacyDoublesBecomeInvariantRoundTripText(string text, string culture, string expected)
    {
        Assert.Equal(expected, CartWireValueConverter.FormatLegacyValue(text, typeof(double), CultureInfo.GetCultureInfo(culture)));
    }

    [Theory]
    [InlineData("1,234.5", typeof(double))]
    [InlineData("1,2,3", typeof(decimal))]
    [InlineData("gestern", typeof(DateTime))]
    public void AmbiguousLegacyTextIsRefused(string text, Type columnType)
    {
        Assert.Throws<FormatException>(() => CartWireValueConverter.FormatLegacyValue(text, columnType, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void DecimalsKeepTheirScaleAndDatesTravelAsRoundTripText()
    {
        // Decimal 1,50 keeps its two fractional digits as 1.50. Both a German date-time and text
        // already in round-trip form come out as the same round-trip string.
        Assert.Equal("1.50", CartWireValueConverter.FormatLegacyValue("1,50", typeof(decimal), German));
        Assert.Equal("2026-03-02T08:30:00.0000000",
            CartWireValueConverter.FormatLegacyValue("02.03.2026 08:30", typeof(DateTime), German));
        Assert.Equal("2026-03-02T08:30:00.0000000",
            CartWireValueConverter.FormatLegacyValue("2026-03-02T08:30:00.0000000", typeof(DateTime), German));
    }

    [Fact]
    public void RowValuesAreWrittenCultureFree()
    {
        // DBNull is written as an empty string, and doubles and time spans use invariant text with
        // no culture separators.
        Assert.Equal("", CartWireValueConverter.FormatInvariantValue(DBNull.Value));
        Assert.Equal("AQI=", CartWireValueConverter.FormatInvariantValue(new byte[] { 1, 2 }));
        Assert.Equal("0.1", CartWireValueConverter.FormatInvariantValue(0.1d));
        Assert.Equal("01:30:00", CartWireValueConverter.FormatInvariantValue(TimeSpan.FromMinutes(90)));
    }

    [Theory]
    [InlineData("24", IconSizeEnum.Size24)]
    [InlineData("\"size32\"", IconSizeEnum.Size32)]
    [InlineData("\"48\"", IconSizeEnum.Size48)]
    public void EnumsAreReadFromNumbersOrNamesAndWrittenAsNumbers(string json, IconSizeEnum expected)
    {
        // The converter accepts a bare number, a name in different case ("size32") or a number
        // inside a string, and is expected to write the numeric value back.
        var options = new JsonSerializerOptions { Converters = { new IntOrStringEnumConverter<IconSizeEnum>() } };

        Assert.Equal(expected, JsonSerializer.Deserialize<IconSizeEnum>(json, options));
        Assert.Equal(((int)expected).ToString(CultureInfo.InvariantCulture), JsonSerializer.Serialize(expected, options));
    }

    [Fact]
    public void PasswordInsideAStringPayloadIsNotLogged()
    {
        // The password sits inside a JSON string that itself holds escaped JSON, so redaction has
        // to reach the nested payload, not only top-level properties.
        var logged = PasswordChangeLogRedactor.Redact("SaveSettings", "{\"data\":\"{\\\"Password\\\":\\\"geheim\\\"}\"}");

        Assert.DoesNotContain("geheim", logged);
    }

    [Fact]
    public void MemoryLoggerCanBeAddedAtStartup()
    {
        var services = new ServiceCollection();

        services.AddLogging(builder => builder.AddMemoryLogger());

        // Registering through AddMemoryLogger is expected to make MemoryLoggerConfiguration
        // resolvable, with the default name Logger.
        Assert.Equal("Logger", services.BuildServiceProvider().GetRequiredService<MemoryLoggerConfiguration>().Name);
    }

    /// <summary>
    /// Builds a snapshot record under the given key, holding one row of the named fields.
    /// </summary>
    private static ViewDialogSnapshotRecord Record(string key, params (string Name, object Value)[] fields) =>
        new(key, true, [new ViewDialogSnapshotRow(fields.Select(field => new ViewDialogSnapshotField(field.Name, field.Value)))]);

    [Fact]
    public void SettingsFingerprintIgnoresOrderButNotValueTypes()
    {
        // The same records and fields in another order give the same fingerprint. Changing X from
        // int 1 to long 1 changes it, so the value's type enters the hash, and results are
        // expected to start with "v1/".
        var first = ViewDialogFingerprint.Compute([Record("a", ("X", 1), ("Y", "1")), Record("b", ("Z", true))]);
        var reordered = ViewDialogFingerprint.Compute([Record("b", ("Z", true)), Record("a", ("Y", "1"), ("X", 1))]);
        var longInsteadOfInt = ViewDialogFingerprint.Compute([Record("a", ("X", 1L), ("Y", "1")), Record("b", ("Z", true))]);

        Assert.StartsWith("v1/", first);
        Assert.Equal(first, reordered);
        Assert.NotEqual(first, longInsteadOfInt);
    }
}
