/*
 * Brings the component, routing, forms, authorization, web and render-mode namespaces into scope;
 * Execute has an empty body.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using PririDex.Server;
using PririDex.Server.Components;
using static Microsoft.AspNetCore.Components.Web.RenderMode;

namespace PririDex.Server.Components
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
