/*
 * Request listing the objects to delete, given as strings.
 */
namespace PririDex.Common.Requests;

public class DeleteObjectRequest
{
    public List<string> ObjectsToDelete { get; set; }
}
