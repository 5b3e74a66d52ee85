/*
 * Bundles what is loaded for a grid view: columns, the view query response, the primary class
 * name, grid state, view settings and a dialog class.
 */
using PririDex.Common.DisplaySettings;
using PririDex.Common.FilterAndGroups;
using PririDex.Common.Objects;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;
using PririDex.Common.Requests;

namespace PririDex.Common.Grid
{
    [Serializable]
    public class LoadGridViewSettingsResponse
    {
        public List<GridViewColumn> Columns { get; set; }
        public GetViewQueryResponse ViewQueryResponse { get; set; }

        /// <summary>
        /// Starts at -1, so a value that is never set reads -1 rather than 0.
        /// </summary>
        public int ProfileCardClassId { get; set; } = -1;

        public string PrimaryClassName { get; set; }
        public GridState GridState { get; set; }
        public ViewSettingsObject ViewSettings { get; set; }
        public string DialogClass { get; set; }
    }
}
