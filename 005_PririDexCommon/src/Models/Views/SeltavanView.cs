/*
 * Tracks the sub-views opened under one named view, keyed by name, and decides which of them is
 * marked as main. OpenView reuses or creates a ChildView. CloseView(ChildView) removes an entry
 * once the child reports itself Closed. The parameterless CloseView force-closes every child.
 * Closing runs back and forth between the two classes: a child that drops its last reference calls
 * back into CloseView(ChildView), so removal and main-view handover happen there.
 */
using PririDex.Common.Infrastructure;

namespace PririDex.Common.Models.Views
{
    public class SeltavanView
    {
        private ISeltavanClientClient _client;

        public SeltavanView(ISeltavanClientClient smClient)
        {
            _client = smClient;
            ChildViews = [];
        }
        public string? Id { get; set; }
        public string? ViewName { get; set; }
        public Dictionary<string, ChildView> ChildViews { get; set; }

        public ChildView OpenView(string viewName, bool isMainView)
        {
            ChildView? result;
            // Reopening a name returns the same instance, so the ChildView constructor, which
            // registers a callback, runs once per name.
            if (ChildViews.ContainsKey(viewName))
            {
                result = ChildViews[viewName];
            }
            else
            {
                result = new ChildView(this, viewName, _client);
                ChildViews.Add(viewName, result);

            }

            // A main request clears the flag on every child, then sets it on this one. Example:
            // with A (main) and B, OpenView("C", true) leaves only C main. A non-main open demotes
            // nothing.
            if (isMainView)
            {
                foreach (var v in ChildViews.Values)
                {
                    v.IsMainView = false;
                }
                result.IsMainView = true;
            }else
            {
                if(ChildViews.Count == 1)
                {
                    result.IsMainView = true;//帮子窗口不需要设置为主 除非只有他一个他才是主
                }
            }

            return result;
        }
        public ChildView? GetView(string viewName)
        {
            if (ChildViews.ContainsKey(viewName))
            {
                return ChildViews[viewName];
            }


            return null;
        }

        public void CloseView()
        {
            // Iterates a copy because CloseWithParent leads back into CloseView(ChildView), which
            // removes entries; changing the live dictionary during enumeration would throw.
            foreach (var c in ChildViews.Values.ToList())
            {
                c.CloseWithParent();
            }

            
            // Drops anything still left, for example an entry with an empty name, which
            // CloseView(ChildView) skips.
            ChildViews.Clear();
        }

        public void CloseView(ChildView view)
        {
            ChildView? toClose = null;
            // A child with no name cannot be looked up, so nothing happens.
            if(string.IsNullOrEmpty(view.ViewName))
            {
                return;
            }
            if (ChildViews.ContainsKey(view.ViewName))
            {
                toClose = ChildViews[view.ViewName];
            }

            if(toClose != null)
            {
                // Drops one reference; the child becomes Closed only when its count reaches zero,
                // and until then it stays here. On closing, it calls back into this method, finds
                // itself already Closed, skips the decrement and is removed.
                toClose.CloseView();
                if (toClose.Closed)
                {
                    ChildViews.Remove(toClose.ViewName!);
                    // If the removed child was main, the first remaining entry takes over, so some
                    // child is still main while any remain.
                    if (toClose.IsMainView && ChildViews.Count > 0)
                    {
                        var firstChildView = ChildViews.Values.First();
                        firstChildView.IsMainView = true;
                    }
                }
            }
        }
    }
}
