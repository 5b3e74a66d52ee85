global using Microsoft.AspNetCore.Authorization;
global using Microsoft.AspNetCore.Components.Authorization;

global using System.Globalization;
global using System.Net.Http.Json;
global using System.Security.Claims;



global using PririDex.Common.DisplaySettings;
global using PririDex.Common.Models;
global using PririDex.Common.Models.Identity;

global using Telerik.DataSource;

global using Microsoft.Extensions.Localization;
global using Microsoft.Extensions.Logging;
global using PririDex.SharedComponents.Controls;

global using MudBlazor;
global using MudBlazor.Services;
global using MudBlazor.Utilities;
