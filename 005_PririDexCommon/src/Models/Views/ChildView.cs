using PririDex.Common.Infrastructure;

namespace PririDex.Common.Models.Views
{
    /// <summary>
    /// Sub-screen of a SeltavanView with a reference count: it closes for real only when the last
    /// holder calls CloseView, and only then drops its callback and ownership notice.
    /// </summary>
    public class ChildView
    {
        public delegate void ViewUpdatedHandler(string sender, string e);
        public event ViewUpdatedHandler? ViewUpdated;
        private readonly ISeltavanClientClient _smClient;
        private readonly SeltavanView _seltavanView;
        private int _refCount;
        public string? Id { get; set; }
        public string? ViewName { get; private set; }
        public string? ParentId { get; private set; }
        public bool IsMainView { get; set; }
        public bool Closed { get; private set; }

        public ChildView(SeltavanView parent, string viewName, ISeltavanClientClient smClient)
        {
            _seltavanView = parent;
            Closed = false;
            _smClient = smClient;
            ParentId = _seltavanView.ViewName ?? "";
            ViewName = viewName;
            // Starts at zero, so a view nobody called AddReference on closes on its first
            // CloseView.
            _refCount = 0;
            // The key is built from ParentId and ViewName, which must be set above before this
            // call.
            smClient.RegisterCallBackMethod(GetKeyName(), UpdateWindowMessage);

        }

        public void AddReference()
        {
            // A closed view ignores new references, so it cannot come back to life.
            if(Closed)
            {
                return;
            }

            _refCount++;
        }

        /// <summary>
        /// Same key for registering, unregistering and the ownership notice; two parents with equal
        /// names would share it.
        /// </summary>
        public string GetKeyName()
        {
            return "ChildView_" + ParentId + "_"+ ViewName; 
        }

        public async Task<string?> GetNotificationOwnerClientId()
        {
            var clientId = (await _smClient.GetCurrentClient())?.ClientId;

            return clientId;
        }

        private async Task<string> UpdateWindowMessage(string sender, string showMessageBoxMessage)
        {
            ViewUpdated?.Invoke(sender, showMessageBoxMessage);
            await Task.CompletedTask;
            return string.Empty;
        }

        public void CloseView()
        {
            if(Closed) { return; }
            // With the count at 2, the first CloseView leaves 1 and returns; the second drops to 0
            // and closes.
            _refCount--;
            if(_refCount > 0)
            {
                return;
            }
            // Set before the parent is told, because SeltavanView.CloseView(ChildView) calls back
            // into this method and relies on Closed to stop the loop and remove the entry.
            Closed = true;

            UnregisterServerOwnership();

            _smClient.UnRegisterCallBackMethod(GetKeyName());

            _seltavanView.CloseView(this);
        }

        internal void CloseWithParent()
        {
            if(Closed) { return; }
            // Forces the count to 1 so the next decrement reaches zero whatever references remain.
            _refCount = 1;
            CloseView();
        }

        private void UnregisterServerOwnership()
        {
            HelpFunctions.SendMessageToClient(_smClient, "UnregisterViewNotificationOwner", GetKeyName(), false);
        }

    }
}
