// Stand-in for Telerik UI for .NET MAUI (not served here): the builder hook the client calls.
// The client's pages use no Telerik MAUI controls, so there are no handlers to register.
using Microsoft.Maui.Hosting;

namespace Telerik.Maui.Controls.Compatibility;

public static class TelerikAppBuilderExtensions
{
    public static MauiAppBuilder UseTelerik(this MauiAppBuilder builder) => builder;
}
