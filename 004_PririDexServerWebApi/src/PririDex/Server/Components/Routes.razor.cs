/*
 * Sends navigation through a Router that finds routable components in the Program assembly and
 * renders a matched page with RouteView, passing the route data on.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace PririDex.Server.Components
{
    public class Routes : Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
__builder.OpenComponent<Router>(0);
            __builder.AddComponentParameter(1, "AppAssembly", typeof(Program).Assembly);
            // Found is a template over RouteData, so each matched route renders a RouteView for
            // that data.
            __builder.AddAttribute(2, "Found", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder2) => {
                __builder2.OpenComponent<RouteView>(3);
                __builder2.AddComponentParameter(4, "RouteData", routeData);
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
