/*
 * Request carrying a question and the id of the class it targets.
 */
namespace PririDex.Common.Requests;

public class AskViewRequest : SeltavanApiRequest
{
    public string Question { get; set; } = null!;
    public int ClassId { get; set; }
}
