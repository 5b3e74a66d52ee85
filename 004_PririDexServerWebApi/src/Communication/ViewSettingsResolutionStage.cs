/*
 * Names the stage at which view settings were resolved; ClassMetadata is an alias of
 * GeneratedMetadata.
 */
namespace PririDex.Server.WebApi.Communication;

internal enum ViewSettingsResolutionStage
{
	None,
	MobileNamed,
	DesktopNamed,
	XmlClassDefaults,
	LegacyClassDefaults,
	IxvonixDesktopNamed,
	GeneratedMetadata,
	ClassMetadata = GeneratedMetadata
}
