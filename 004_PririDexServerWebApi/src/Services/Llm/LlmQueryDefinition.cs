/*
 * Immutable query description; the executor reads its FetchPlan for ordering and ViewSettings for
 * result columns.
 */
using System.Collections.Generic;
using PririDex.Common.Objects;

namespace PririDex.Server.WebApi.Services.Llm;

public sealed record LlmQueryDefinition(
    string QueryXml,
    List<GridViewColumn> ViewSettings,
    LlmFetchPlan FetchPlan,
    PririDex.Common.DisplaySettings.ViewSettingsObject ViewSettingsObject,
    LlmQueryResolution Resolution);
