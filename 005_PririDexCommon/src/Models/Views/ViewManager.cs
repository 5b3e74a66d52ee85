/*
 * Process-wide registry of top-level SeltavanViews keyed by name. GetInstance lazily creates one
 * shared manager. OpenView creates a view on the first request for a name and immediately opens a
 * main child of the same name; a repeated request returns the existing view unchanged.
 */
using PririDex.Common.Infrastructure;

namespace PririDex.Common.Models.Views
{
    public class ViewManager
    {
        /// <summary>
        /// Static, so every ViewManager instance shares these views.
        /// </summary>
        static Dictionary<string, SeltavanView> _openViews = new Dictionary<string, SeltavanView>();
        private ISeltavanClientClient _client;
        private static ViewManager? _viewManager;

        public ViewManager(ISeltavanClientClient smClient)
        {
            _client = smClient;
        }
        public static ViewManager GetInstance(ISeltavanClientClient client)
        {
            // Only the first call's client is used; later calls ignore their argument.
            if (_viewManager == null)
            {
                _viewManager = new ViewManager(client);

            }

            return _viewManager;
        }

        public SeltavanView? GetView(string viewName)
        {
            _openViews.TryGetValue(viewName, out SeltavanView? value);
            return value;
        }

        public SeltavanView OpenView(string viewName)
        {
            SeltavanView? view;
            if (_openViews.ContainsKey(viewName))
            {
                view = _openViews[viewName];
            }
            else
            {
                view = new SeltavanView(_client)
                {
                    ViewName = viewName
                };
                _openViews.Add(viewName, view);

                view.OpenView(viewName, true);
            }
            return view;
        }

    }
}
