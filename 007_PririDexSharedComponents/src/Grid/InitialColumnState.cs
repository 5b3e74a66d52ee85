using System.Collections.Generic;
using PririDex.Common.Objects;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Grid
{
    /// <summary>
    /// Initial column state of a grid.
    /// </summary>
    public class InitialColumnState
    {
        /// <summary>
        /// Null lists mean no stored state for that part.
        /// </summary>
        public List<SmGridColumnState>? ColumnState { set; get; }

        public List<string>? AutoFitColumns { set; get; }

        public List<string>? ChangedColumns { set; get; }
        
        /// <summary>
        /// Whether the user actually changed something that should be persisted.
        /// </summary>
        public bool UserChanged { set; get; }
    }
}
