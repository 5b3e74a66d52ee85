using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Controls;

namespace PririDex.ClientApp.Pages;
