// Stand-in for SkiaSharp.Views.Maui.Controls (not served here): the builder hook the client calls.
// The client draws no SkiaSharp views, so there are no view handlers to register.
using Microsoft.Maui.Hosting;

namespace SkiaSharp.Views.Maui.Controls.Hosting;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
}
