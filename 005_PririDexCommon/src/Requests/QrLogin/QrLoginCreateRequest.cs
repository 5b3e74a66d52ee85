/*
 * Carries a token and target login for creating a QR login; ToString prints the token as
 * [redacted].
 */
namespace PririDex.Common.Requests.QrLogin;

public sealed record QrLoginCreateRequest(string Token, string TargetLogin)
{
	public string Token { get; init; } = Token;
	public string TargetLogin { get; init; } = TargetLogin;

	public override string ToString() => "QrLoginCreateRequest { Token = [redacted], TargetLogin = " + TargetLogin + " }";
}
