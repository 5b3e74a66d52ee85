/*
 * Returns a created QR login's payload, base URL, target login and UTC expiry; ToString redacts
 * the payload and prints the expiry in round-trip "O" format.
 */
namespace PririDex.Common.Requests.QrLogin;

public sealed record QrLoginCreateResponse(string Payload, string BaseUrl, string TargetLogin, DateTime ExpiresUtc)
{
	public string Payload { get; init; } = Payload;
	public string BaseUrl { get; init; } = BaseUrl;
	public string TargetLogin { get; init; } = TargetLogin;
	public DateTime ExpiresUtc { get; init; } = ExpiresUtc;

	public override string ToString() => $"{nameof(QrLoginCreateResponse)} {{ Payload = [redacted], BaseUrl = {BaseUrl}, TargetLogin = {TargetLogin}, ExpiresUtc = {ExpiresUtc:O} }}";
}
