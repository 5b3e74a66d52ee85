/*
 * Carries the code that redeems a QR login; ToString redacts it.
 */
namespace PririDex.Common.Requests.QrLogin;

public sealed record QrLoginRedeemRequest(string Code)
{
	public string Code { get; init; } = Code;

	public override string ToString() => "QrLoginRedeemRequest { Code = [redacted] }";
}
