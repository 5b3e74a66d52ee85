namespace PririDex.Server.WebApi.Services.QrLogin;

/// <summary>
/// Thread-safe flag telling whether the QR login is available, with the reason when it
/// is not.
/// </summary>
public sealed class QrLoginAvailability {

	/// <summary>
	/// The lock keeps the flag and the reason consistent, so a reader never sees "available" paired
	/// with a leftover reason.
	/// </summary>
	private readonly object _sync = new();
	private bool _isAvailable;
	private string _failureReason;

	public bool IsAvailable {
		get {
			lock (_sync) {
				return _isAvailable;
			}
		}
	}

	public string FailureReason {
		get {
			lock (_sync) {
				return _failureReason;
			}
		}
	}

	/// <summary>
	/// Marking available clears any earlier failure reason.
	/// </summary>
	internal void MarkAvailable() {
		lock (_sync) {
			_isAvailable = true;
			_failureReason = null;
		}
	}

	internal void MarkUnavailable(string failureReason) {
		lock (_sync) {
			_isAvailable = false;
			_failureReason = failureReason;
		}
	}
}
