/*
 * One root menu row as parsed by MenuManager.CreateRootMenuitems; columns absent from the row
 * leave these defaults, and both dates are hashed into the manager's Key even at MinValue.
 */
namespace PririDex.Common.Objects.Menu
{
    public class RootMenuItems
    {
        public int Id { get; set; } = -1;
        public bool IsVisible { get; set; } = false;
        public DateTime CreationDate { get; set; } = DateTime.MinValue;
        public DateTime ModificationDate { get; set; } = DateTime.MinValue;
        public string Name { get; set; } = string.Empty;
        public string Caption { get; set; } = string.Empty;
        public string ProfileName { get; set; } = string.Empty;
        public string ImageFile { get; set; } = string.Empty;
        public string License { get; set; } = string.Empty;
    }
}
