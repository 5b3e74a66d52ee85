/*
 * Declares asynchronous loading of JSON content, returned as a string, from a relative path.
 */
using System.Threading.Tasks;

namespace PririDex.Infrastructure.Service
{
    public interface IHelperService
    {
        Task<string> LoadJsonAsync(string relativePath);
    }
}
