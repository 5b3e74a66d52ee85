/*
 * Sends one DatabaseParameter to update, along with a token.
 */
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Common.Requests;

public class UpdateDatabaseParameterRequest
{
	public string Token { get; set; }
	public DatabaseParameter Parameter { get; set; }
}
