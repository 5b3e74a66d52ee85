namespace PririDex.Common.Requests;

/// <summary>
/// Reports how long the client took to start (in milliseconds); the server fills in the user name
/// before handing it on to be logged.
/// </summary>
public class LogStartUpRequest : SeltavanApiRequest
{
	public double? StartUpTime { get; set; }
	public string? UserName { get; set; }
}

public class LogStartUpResponse
{
	public bool Logged { get; set; }
}
