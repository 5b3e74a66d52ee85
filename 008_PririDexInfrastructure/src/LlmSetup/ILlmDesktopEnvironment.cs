/*
 * Exposes the installation, application-data and user-profile directories and the machine name for
 * setup code.
 */
namespace PririDex.Infrastructure.LlmSetup;

public interface ILlmDesktopEnvironment
{
    string InstallationDirectory { get; }
    string RoamingApplicationDataDirectory { get; }
    string LocalApplicationDataDirectory { get; }
    string UserProfileDirectory { get; }
    string MachineName { get; }

    /// <summary>
    /// Implementers that do not override this report the profile as not isolated.
    /// </summary>
    bool IsProfileIsolated => false;
}
