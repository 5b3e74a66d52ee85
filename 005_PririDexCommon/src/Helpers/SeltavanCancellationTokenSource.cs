/*
 * Records in IsDisposedCalled that Dispose has run, which the base CancellationTokenSource does
 * not expose publicly.
 */
namespace PririDex.Common.Helpers
{
    public class SeltavanCancellationTokenSource : CancellationTokenSource
    {
        public bool IsDisposedCalled { get; private set; }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            IsDisposedCalled = true;
        }
    }
}
