using System.Diagnostics;
using Microsoft.AspNetCore.Components;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Grid;
using System.Text.Json;
using System.Text.Json.Serialization;
using PririDex.Common.Query;

namespace PririDex.SharedComponents.Tree
{
    public partial class SmTree : SeltavanComponentBase, IAsyncDisposable
    {
        #region Properties

        private List<SmGrid.ContextMenuItem> MenuItems { get; set; } = [];

        [Parameter]
        public bool AllowDropZone { get; set; } = true;

        private List<TreeItem> HierarchicalData { get; set; } = [];

        private IEnumerable<object> ExpandedItems { get; set; } = new List<TreeItem>();

        /// <summary>
        /// Generation fields start at -1, meaning no generation has reached that state yet.
        /// </summary>
        private long _focusRestoredGeneration = -1;

        private long _focusPendingGeneration = -1;

        private string _viewName = string.Empty;

        private string _viewQuery = string.Empty;

        private bool _showLoadingOnExpand = true;

        private bool _showClassIcons = true;

        private readonly Dictionary<string, TreeItem> _treeItems = [];

        private bool _showLoading = true;

        private string _currentPath = string.Empty;

        private List<(int logicalIndex, int columnId)> _lastFiredSelection = [];

        private sealed record RestoreIntent(
            Guid SaveId,
            TreeExpansionSnapshot Snapshot,
            bool ExpandLevelChanged);

        // -1 = idle / nothing armed.
        private long _restoreIntentGeneration = -1;

        private long _firstReadGeneration = -1;

        private long _failedGeneration = -1;

        private long _rootDataGeneration = -1;

        private string _registerKey = string.Empty;

        private readonly Queue<(string command, string parameter)> _pendingCommands = new();

        private long _batchFailedGeneration = -1;

        public class TreeItem
        {
            public int Id { get; set; }
            public int ClassId { get; set; }
            public int ObjectId { get; set; }
            /// <summary>
            /// Two items with the same class and object id share one key, so a dictionary keyed on
            /// it holds only one of them.
            /// </summary>
            public string Key => $"{ClassId},{ObjectId}";
            public int LinkTyp { get; set; }
            public string Text { get; set; } = string.Empty;
            public List<TreeItem> Children { get; set; } = [];
            public bool HasChildren { get; set; } = true;
            public int Depth { get; set; } = 1;
            public int RevisionStg { get; set; } = -1;
            public int State { get; set; } = -1;
            public int UserId { get; set; } = -1;
            public int UserIdMod { get; set; } = -1;
            public bool IsValid { get; set; } = true;
            public Dictionary<string, object?> Data { get; set; } = [];
        }

        // Per-fetch phase timing. Each named phase records the wallclock
        // delta since the previous phase so the TreeRefreshTiming log
        // shows where the time went.
        private sealed class RefreshTiming
        {
            private readonly string _viewName;
            private long _lastMs;
            private readonly Stopwatch _watch = Stopwatch.StartNew();
            private readonly DateTime _startUtc = DateTime.UtcNow;
            private readonly System.Text.StringBuilder _phases = new();

            /// <summary>
            /// Stays at -1 unless root rows are counted, so a log line with rows=-1 means the fetch
            /// ended before that point.
            /// </summary>
            public int RootRows { get; set; } = -1;

            /// <summary>
            /// The stopwatch and start time are taken in field initializers, so timing starts when
            /// the object is built, before this constructor body runs.
            /// </summary>
            public RefreshTiming(string viewName, long generation)
            {
                _viewName = viewName;
                Generation = generation;
            }

            public long Generation { get; }

            /// <summary>
            /// Records time since the previous mark, not since start: marks at 40 ms and 100 ms log
            /// "a=40 b=60", while total still shows the full elapsed time.
            /// </summary>
            public void Mark(string phase)
            {
                var t = _watch.ElapsedMilliseconds;
                _phases.Append(' ').Append(phase).Append('=')
                    .Append(t - _lastMs);
                _lastMs = t;
            }

            /// <summary>
            /// The start time uses the invariant culture and a fixed UTC pattern so log lines read
            /// the same on every server locale.
            /// </summary>
            public string Format(string outcome) =>
                $"TreeRefreshTiming view={_viewName} gen={Generation} " +
                $"startUtc={_startUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)}" +
                $"{_phases} total={_watch.ElapsedMilliseconds} " +
                $"rows={RootRows} outcome={outcome}";
        }

        private sealed record TreeDisplayRequest(
            string ViewName,
            string ViewQuery,
            int? ChildClassId,
            int? ParentClassId,
            int? ParentObjectId,
            bool ShowRecycled,
            global::PririDex.Common.Requests.LinkViewDirection Direction,
            string? RuntimeGridViewKey);

        private sealed class ChildPrefetch
        {
            /// <summary>
            /// Keys are compared ordinally, so lookups are case-sensitive and do not depend on
            /// culture.
            /// </summary>
            public Dictionary<string,
                List<Dictionary<string, object?>>> Rows { get; } =
                new(StringComparer.Ordinal);

            public bool NoInstance { get; set; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Forwards context-menu clicks through a weak reference, so a menu that outlives the tree
        /// neither keeps it alive nor calls into it once it is gone or disposing.
        /// </summary>
        private sealed class ContextMenuBridge : IDisposable
        {
            private WeakReference<SmTree>? _tree;

            public ContextMenuBridge(SmTree tree)
            {
                _tree = new WeakReference<SmTree>(tree);
            }

            /// <summary>
            /// Returns a completed task instead of throwing when the tree was collected, the bridge
            /// was disposed, or the tree is disposing, so late clicks are dropped quietly.
            /// </summary>
            public Task Handle(SmGrid.ContextMenuItem item)
            {
                if (_tree is not null &&
                    _tree.TryGetTarget(out var tree) &&
                    !tree._disposing)
                {
                    return tree.ClickHandler(item);
                }
                return Task.CompletedTask;
            }

            /// <summary>
            /// Clearing the reference makes every later Handle call a no-op, even while the tree
            /// object is still reachable.
            /// </summary>
            public void Dispose() => _tree = null;
        }

        #endregion
    }
}
