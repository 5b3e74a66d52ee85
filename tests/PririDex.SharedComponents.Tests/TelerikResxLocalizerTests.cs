using PririDex.SharedComponents.Services;

namespace PririDex.SharedComponents.Tests;

// Telerik components ask the localizer for their texts; without a translation the embedded
// TelerikMessages RESX is read, and a key it lacks comes back unchanged.
public class TelerikResxLocalizerTests
{
    [Fact]
    public void Untranslated_key_falls_back_to_the_key()
    {
        Assert.Equal("Grid_NoRecords", new TelerikResxLocalizer()["Grid_NoRecords"]);
    }
}
