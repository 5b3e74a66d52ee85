using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services;

/// <summary>
/// Reads the merged class-right response for query-time visibility checks. Missing class rows are
/// treated as unrestricted.
/// </summary>
public static class ClassRightsAuthorization
{
    public static bool HasSelectRight(ClassRightsResponse rights, int classId)
    {
        if (rights.IsAdmin)
        {
            return true;
        }

        var right = rights.Rights.FirstOrDefault(item => item.ClassId == classId);
        return right is null || (right.Rights & 1) == 1;
    }
}
