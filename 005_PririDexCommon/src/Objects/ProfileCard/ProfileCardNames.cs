/*
 * Holds one profile card name, empty by default.
 */
namespace PririDex.Common.Objects.ProfileCard
{
    public class ProfileCardNames
    {
        public string CardName { get; set; } = string.Empty;
    }
}
