/*
 * Empty class whose only member is a parameterless constructor.
 */
namespace PririDex.SharedComponents.Views;

public class ViewService
{
    public ViewService()
    {

    }
}
