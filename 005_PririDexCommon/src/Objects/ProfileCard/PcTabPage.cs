/*
 * One tab page of a profile card with its controls; ProfileCard gathers lookup controls across
 * pages and copies pages when cloning.
 */
using System.Collections.ObjectModel;

namespace PririDex.Common.Objects.ProfileCard
{
    public class PcTabPage
    {
        public int Order { get; set; } = -1;
        public string Description { get; set; } = string.Empty;
        public int Type { get; set; } = -1;
        public string OnEnter { get; set; } = string.Empty;
        public string OnExit { get; set; }  = string.Empty;
        public string HelpFile { get; set; } = string.Empty;
        public string HelpKeyWord { get; set; } = string.Empty;
        public string HelpNavigation { get; set; } = string.Empty;
        public List<PcControl> Controls { get; set; } = new();
        /// <summary>
        /// A fresh GUID per instance unless overwritten; CloneWithoutGroupNames copies it, so a
        /// cloned page keeps its Id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public ObservableCollection<PcControl> GetControls()
        {
            // The new collection copies the list's elements, so adding or removing entries leaves
            // Controls unchanged, though the control objects are shared.
            var controls = new ObservableCollection<PcControl>(this.Controls);
            return controls;
        }
        public List<PcControl> GetLookupTables()
        {
            var list = new List<PcControl>();
            foreach (var control in this.Controls)
            {
                // Keeps controls of Type 3 or 24, in list order.
                if (control.Type==3 || control.Type == 24) 
                {
                    list.Add(control);
                }
            }
            return list;
        }
    }
}
