// Stand-in for CommunityToolkit.Maui (not served here): {toolkit:AppThemeResource Key=...}.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace CommunityToolkit.Maui.Markup;

/// <summary>Binds a property to the current-theme value of an <see cref="AppThemeColor"/> resource.</summary>
[ContentProperty(nameof(Key))]
public sealed class AppThemeResourceExtension : IMarkupExtension<BindingBase>
{
    public string? Key { get; set; }

    public BindingBase ProvideValue(IServiceProvider serviceProvider)
    {
        if (Key is null)
        {
            throw new XamlParseException("AppThemeResource needs a Key.");
        }

        // Only an AppThemeColor resource is accepted here, unlike CommunityToolkit.Maui, which
        // also binds its other app-theme resource types.
        if (!TryFindResource(serviceProvider, Key, out object? resource) || resource is not AppThemeColor color)
        {
            throw new XamlParseException($"Resource '{Key}' is no AppThemeColor.");
        }

        _ = color.Value;
        return new Binding(nameof(AppThemeColor.Value), source: color);
    }

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);

    // Looks in the dictionaries being built around the extension first (parents, then the root
    // object), then in the application's resources.
    private static bool TryFindResource(IServiceProvider serviceProvider, string key, out object? resource)
    {
        resource = null;
        if (serviceProvider.GetService(typeof(IProvideValueTarget)) is IProvideParentValues parents)
        {
            foreach (object parent in parents.ParentObjects)
            {
                ResourceDictionary? dictionary = parent as ResourceDictionary
                    ?? (parent as VisualElement)?.Resources
                    ?? (parent as Application)?.Resources;
                if (dictionary?.TryGetValue(key, out resource) == true)
                {
                    return true;
                }
            }
        }

        if (serviceProvider.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider root)
        {
            ResourceDictionary? dictionary = (root.RootObject as VisualElement)?.Resources
                ?? (root.RootObject as Application)?.Resources;
            if (dictionary?.TryGetValue(key, out resource) == true)
            {
                return true;
            }
        }

        return Application.Current?.Resources.TryGetValue(key, out resource) == true;
    }
}
