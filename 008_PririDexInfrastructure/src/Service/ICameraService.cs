/*
 * Declares a capture-support check and an asynchronous photo capture by width that returns an
 * untyped object.
 */
using System.Threading.Tasks;

namespace PririDex.Infrastructure.Service
{
    public interface ICameraService
    {
        bool IsCaptureSupported();
        Task<object> CapturePhoto(int width);
    }
}
