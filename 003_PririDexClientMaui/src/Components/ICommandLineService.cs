/*
 * Defines the contract through which components read the raw command-line arguments, named boolean
 * flags and individual string values.
 */
namespace PririDex.ClientMaui.Components;

public interface ICommandLineService
{
    string[] GetCommandLineArgs();
    bool DisableUpdate();
    bool IsUpdate();
    
    bool ComesFromAutoUpdate();
    bool ForceMaximize();
    string GetImpUser();
    string GetImpPwd();
    string GetBasePath();
    string GetHandoffName();
}
