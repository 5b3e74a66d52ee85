global using Microsoft.AspNetCore.Authorization;
global using Microsoft.AspNetCore.Components.Authorization;

global using PririDex.Infrastructure.StateProvider;
global using System.Globalization;
global using System.Net.Http.Json;
global using System.Security.Claims;

global using App.Common.Data.Values;
global using App.Constants;

global using Seltavan.Generatoren.Common;

global using PririDex.AuthorizationImplementation;
global using PririDex.Common.Reporting;
global using PririDex.Common.DisplaySettings;
global using PririDex.Common.Extensions.Enumerations;
global using PririDex.Common.Helper.Json;
global using PririDex.Common.Helper.Reporting;
global using PririDex.Common.Models;
global using PririDex.Common.Models.Identity;
global using PririDex.Common.Models.Process;
global using PririDex.Common.Models.Reporting;
global using PririDex.Common.Objects.DataObjects;
global using PririDex.Common.Options;
global using PririDex.Contracts;

global using Telerik.DataSource;
global using PririDex.SharedComponents.Models;
global using PririDex.Extensions.Values;

global using Microsoft.Extensions.Localization;
global using Microsoft.Extensions.Logging;
global using PririDex.SharedComponents.Controls;

global using MudBlazor;
global using MudBlazor.Services;
global using MudBlazor.Utilities;
