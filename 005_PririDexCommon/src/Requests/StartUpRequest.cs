/*
 * Bundles several start-up steps into one request and one result envelope. StartUpRequest pairs
 * each optional part (data model, lookup items, images, password check, options, database
 * parameters, BaCop mapping, user info and language data) with a nullable bool. Most parts also
 * take a version, a hash or a nested request. StartUpEnvelope holds one result slot per part.
 */
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Common.Requests;

/// <summary>
/// Each member is a reference or a nullable value, so any part of the envelope can be absent.
/// </summary>
public sealed class StartUpEnvelope
{
	public string UserInfoResult { get; set; }
	public SeltavanApiResponse<AuthenticationToken> CheckPasswordExpiredResult { get; set; }
	public SeltavanApiResponse<ClassManager> ClsManagerResult { get; set; }
	public SeltavanApiResponse<LookupClassManager> LookupItemsResult { get; set; }
	public SeltavanApiResponse<OptionsResponse> GetOptionsResult { get; set; }
	public DatabaseParameterResponse DatabaseParameterResult { get; set; }
	public BacopMappingResponse BaCopMappingResult { get; set; }
	public bool? AllIconsIncluded { get; set; }
	public string GroupInfoResult { get; set; }
	public GetLanguageDataResponse LanguageResponse { get; set; }
}

public class StartUpRequest : SeltavanApiRequest
{
	public bool? GetDataModel { get; set; }
	public string GetDataModelVersion { get; set; }

	public bool? GetLookupItems { get; set; }
	public string GetLookupItemsVersion { get; set; }

	public bool? GetAllImages { get; set; }
	public string GetAllImagesHash { get; set; }

	public bool? CheckPasswordExpired { get; set; }
	public PasswordChangeRequest PasswordExpiredRequest { get; set; }
	public bool? GetOptions { get; set; }
	public OptionsRequest GetOptionsRequest { get; set; }
	public bool? GetDatabaseParameter { get; set; }
	public string GetDatabaseParameterVersion { get; set; }
	public bool? GetBaCopMapping { get; set; }
	public string GetBaCopMappingVersion { get; set; }
	/// <summary>
	/// Unlike most other parts, GetUserInfo has no version, hash or nested request.
	/// </summary>
	public bool? GetUserInfo { get; set; }

	// Localization
	public bool? GetLanguageData { get; set; }
	public string GetLanguageDataVersion { get; set; }
}
