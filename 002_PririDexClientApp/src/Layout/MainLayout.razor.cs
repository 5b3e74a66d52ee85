using Microsoft.Extensions.Hosting;

using MudBlazor;

using PririDex.Extensions.LngResources;
using PririDex.Infrastructure.Service;
using PririDex.Infrastructure.StateProvider;
using PririDex.Options;
using PririDex.Query;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;

namespace PririDex.ClientApp.Layout;
