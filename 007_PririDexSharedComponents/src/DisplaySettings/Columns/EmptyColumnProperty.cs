/*
 * Column settings with nothing beyond the shared ColumnProperty members.
 */
namespace PririDex.SharedComponents.DisplaySettings.Columns
{
    public class EmptyColumnProperty : ColumnProperty
    {
    }
}
