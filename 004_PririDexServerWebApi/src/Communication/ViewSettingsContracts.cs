using PririDex.Common;
using PririDex.Infrastructure.Data;

namespace PririDex.Server.WebApi.Communication
{
	/// <summary>
	/// Represents the view-settings XML selected by resolution, including
	/// which source should provide the XML when the resolved row needs a persistence
	/// repair.
	/// </summary>
	internal sealed class ViewSettingsResolutionResult
	{
		/// <summary>
		/// Persistence arguments are optional; any left null take the matching source value, so a
		/// caller supplying only the source gets a result whose persistence fields equal the source
		/// fields.
		/// </summary>
		internal ViewSettingsResolutionResult(
			ViewSettingsResolutionStage stage,
			byte[] selectedXml,
			string sourceXml,
			string sourceOwner,
			string sourceKey,
			string sourceClassName = "",
			string persistenceXml = null,
			string persistenceOwner = null,
			string persistenceKey = null,
			string persistenceClassName = null)
		{
			Stage = stage;
			SelectedXml = selectedXml;
			SourceXml = sourceXml;
			SourceOwner = sourceOwner;
			SourceKey = sourceKey;
			SourceClassName = sourceClassName;

			// Each persistence value falls back to the matching source value when not supplied.
			HasPersistenceSource = persistenceXml != null;
			// HasPersistenceSource must be read to tell a distinct persistence source apart, since
			// PersistenceXml is never null merely because no persistence XML was passed.
			PersistenceXml = persistenceXml ?? sourceXml;
			PersistenceOwner = persistenceOwner ?? sourceOwner;
			// Each persistence field falls back on its own, so passing persistenceXml alone still
			// inherits owner, key and class name from the source.
			PersistenceKey = persistenceKey ?? sourceKey;
			PersistenceClassName = persistenceClassName ?? sourceClassName;
		}

		internal ViewSettingsResolutionStage Stage { get; }

		/// <summary>
		/// Selected XML is held as bytes while SourceXml and PersistenceXml are strings.
		/// </summary>
		internal byte[] SelectedXml { get; }

		internal string SourceXml { get; }

		internal string SourceOwner { get; }

		internal string SourceKey { get; }

		internal string SourceClassName { get; }

		/// <summary>
		/// False means no explicit persistence XML was supplied.
		/// </summary>
		internal bool HasPersistenceSource { get; }

		internal string PersistenceXml { get; }

		internal string PersistenceOwner { get; }

		internal string PersistenceKey { get; }

		internal string PersistenceClassName { get; }
	}

	/// <summary>
	/// Carries the provenance selected by resolution together with the identity
	/// of the destination row for persistence.
	/// </summary>
	internal sealed class ViewSettingsWriteContext
	{
		/// <summary>
		/// The target fields identify the destination row; SourceOwner describes where the XML came
		/// from.
		/// </summary>
		internal ViewSettingsWriteContext(
			string xml,
			string sourceOwner,
			string targetClassName,
			string targetKey,
			string targetViewName,
			bool sourceIsTargetRow)
		{
			Xml = xml;
			SourceOwner = sourceOwner;
			TargetClassName = targetClassName;
			TargetKey = targetKey;
			TargetViewName = targetViewName;
			SourceIsTargetRow = sourceIsTargetRow;
		}

		internal string Xml { get; }

		/// <summary>
		/// Provider owner selected by resolution.
		/// </summary>
		internal string SourceOwner { get; }

		internal string TargetClassName { get; }

		internal string TargetKey { get; }

		internal string TargetViewName { get; }

		internal bool SourceIsTargetRow { get; }
	}
}
