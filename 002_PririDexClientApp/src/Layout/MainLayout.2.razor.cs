using Microsoft.Extensions.Hosting;

using MudBlazor;

using PririDex.Extensions.Values;
using PririDex.Infrastructure.Service;
using PririDex.Options;
using PririDex.Query;
using PririDex.Query.Constraint;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DataGridControl;
using PririDex.SharedComponents.DisplaySettings;

namespace PririDex.ClientApp.Layout;
