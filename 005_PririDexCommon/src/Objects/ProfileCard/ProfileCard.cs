/*
 * A profile card: screen-level settings plus tab pages of controls. Besides gathering lookup
 * controls across pages, it builds the version strings that tell cached variants apart. GetVersion
 * combines timestamps, identity, cache counts and flags, and BuildGroupVersionSuffix encodes a
 * user's group set. CloneWithoutGroupNames yields a copy whose group rights carry only IDs and
 * whose version is marked accordingly.
 */
using System.Linq;

namespace PririDex.Common.Objects.ProfileCard
{
    public class ProfileCard
    {
        /// <summary>
        /// MenuBuilder stores a negated menu ObjectID here for the cards it generates.
        /// </summary>
        public int ClassId { get; set; } = -1;
        public string ScreenName { get; set; } = string.Empty;
        public string Revision { get; set; } = string.Empty;
        public List<PcTabPage> TabPages { get; set; } = new();
        public DateTime? LastUpdate { get; set; }
        public int Locked { get; set; }
        public int Required { get; set; }
        public DateTime? LastCached { get; set; }
        public ProfileCardImageCache? ImageCache { get; set; }
        public bool? UseSvg { get; set; }
        public bool? GroupsRemoved { get; set; }

        /// <summary>
        /// Results follow tab page order, then control order within each page.
        /// </summary>
        public List<PcControl> GetLookupTables()
        {
            var tableList = new List<PcControl>();
            foreach (PcTabPage page in TabPages)
            {
                tableList.AddRange(page.GetLookupTables());
            }
            return tableList;
        }

        /// <summary>
        /// Returns a shallow clone with GroupRights containing only IDs (group names stripped out),
        /// filtered to the specified group IDs. Pass an empty/null set to keep all group rights.
        /// </summary>
        public ProfileCard CloneWithoutGroupNames(HashSet<int>? userGroupIds = null)
        {
            var card = new ProfileCard();
            card.ClassId = ClassId;
            card.ScreenName = ScreenName;
            card.LastUpdate = LastUpdate;
            card.Revision = Revision;
            card.Locked = Locked;
            card.Required = Required;
            card.LastCached = LastCached;
            card.ImageCache = ImageCache;
            card.UseSvg = UseSvg;
            // Marking GroupsRemoved makes GetVersion append ".GROUPSREMOVED", so a stripped copy
            // never shares a version with the full card. ImageCache is the source's own object,
            // while tab pages and group-right lists are new.
            card.GroupsRemoved = true;
            card.TabPages = TabPages.Select(tp => new PcTabPage
            {
                Order = tp.Order,
                Description = tp.Description,
                Type = tp.Type,
                OnEnter = tp.OnEnter,
                OnExit = tp.OnExit,
                HelpFile = tp.HelpFile,
                HelpKeyWord = tp.HelpKeyWord,
                HelpNavigation = tp.HelpNavigation,
                Id = tp.Id,
                Controls = tp.Controls.Select(c =>
                {
                    var clone = c.ShallowClone();
                    // With a non-empty set, only rights whose GroupId is in it survive; set {4}
                    // keeps group 4's right and drops group 9's.
                    var groupRights = userGroupIds != null && userGroupIds.Count > 0
                        ? c.GroupRights.Where(gr => userGroupIds.Contains(gr.GroupId))
                        : c.GroupRights;
                    clone.GroupRights = groupRights
                        .Select(gr => new PcGroupRight { GroupId = gr.GroupId, GroupName = null, ControlRights = gr.ControlRights })
                        .ToList();
                    return clone;
                }).ToList()
            }).ToList();
            return card;
        }

        /// <summary>
        /// Builds a group version suffix from a set of group IDs.
        /// Format: "_G" + sorted group IDs joined by "-", e.g. "_G4-9".
        /// Returns "_G" when no groups are provided (no-groups version).
        /// </summary>
        public static string BuildGroupVersionSuffix(IEnumerable<int> userGroupIds)
        {
            // A null argument counts as no groups, and duplicates are kept, so {9, 4, 9} yields
            // "_G4-9-9".
            return "_G" + string.Join("-", (userGroupIds ?? []).OrderBy(id => id));
        }

        /// <summary>
        /// Parts are joined without separators between ClassId, ScreenName and the counts. For
        /// example, ClassId 12, ScreenName "Standard", no timestamps, no cache and UseSvg null give
        /// "12Standard.FALSE".
        /// </summary>
        public string GetVersion()
        {
            var version = string.Empty;

            if (this.LastUpdate != null)
            {
                // LastUpdate is cut to minutes and LastCached to seconds, so two updates within
                // the same minute yield the same part.
                version = version + LastUpdate.Value.ToString("yyyyMMddHHmm") + "_";
            }
            if (this.LastCached != null)
            {
                version = version + LastCached.Value.ToString("yyyyMMddHHmmss") + "_";
            }
            version = version + ClassId;
            version = version + ScreenName;
            if (ImageCache?.Images != null)
            {
                version = version + ImageCache.Images.Count;
            }
            if (ImageCache?.Lookups != null)
            {
                version = version + ImageCache.Lookups.Count;
            }
            // A null UseSvg counts as false.
            if (UseSvg == true)
            {
                version = version + ".TRUE";
            }
            else
            {
                version = version + ".FALSE";
            }
            if (GroupsRemoved == true)
            {
                version = version + ".GROUPSREMOVED";
            }
            return version;
        }
    }
}
