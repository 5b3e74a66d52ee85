    /*
     * Event data carrying the Grid columns that changed when the Grid view settings are reported
     * as changed.
     */
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using MudBlazor;
    using PririDex.Common.DisplaySettings;
    using PririDex.Common.Models;
    using PririDex.Common.Objects;
    using PririDex.Common.Requests;
    using PririDex.Common.Settings;
    using System.Runtime.CompilerServices;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.SharedComponents.DisplaySettings;

    public class GridViewSettingsChangedEventArgs
    {
        /// <summary>
        /// Null until a raiser assigns it; the null-forgiving initializer only silences the
        /// nullable warning.
        /// </summary>
        public List<GridViewColumn> ChangedColumns { get; set; } = null!;
    }
