/*
 * Renders the HTML document shell for the server's Blazor app: a German-language page whose head
 * holds meta tags, the base href, the title, a HeadOutlet and an inline stylesheet, and whose body
 * hosts the Routes component. The tree has no conditional parts, so every render produces the same
 * frame around whatever page the router shows.
 */
using Microsoft.AspNetCore.Components.Web;

namespace PririDex.Server.Components
{
    public class App : Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
__builder.AddMarkupContent(0, "<!DOCTYPE html>\r\n");
            __builder.OpenElement(1, "html");
            __builder.AddAttribute(2, "lang", "de");
            __builder.OpenElement(3, "head");
            __builder.AddMarkupContent(4, "<meta charset=\"utf-8\">\r\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\r\n    <base href=\"/\">\r\n    ");
            __builder.AddMarkupContent(5, "<title>MIROVIO-Soft - Download</title>\r\n    ");
            // HeadOutlet renders head content that routed pages supply, which is why it sits
            // inside the head element.
            __builder.OpenComponent<HeadOutlet>(6);
            __builder.CloseComponent();
            __builder.AddMarkupContent(7, "\r\n    ");
            // Sets global box sizing, the page background and selection colours, and defines the
            // orange gradient .ec-btn button with its hover and active states.
            __builder.AddMarkupContent(8, "<style>\r\n        *{box-sizing:border-box}\r\n        html,body{margin:0;padding:0;background:#e6edf0}\r\n        ::selection{background:#FCD6B2;color:#5A2010}\r\n        .ec-btn{display:inline-flex;align-items:center;gap:10px;margin-top:18px;padding:13px 28px;border-radius:14px;background:linear-gradient(140deg,#F7A253,#F5851D 55%,#E9720F);color:#FFFFFF;font-size:16px;font-weight:700;text-decoration:none;box-shadow:0 14px 28px -8px rgba(229,114,15,.6);transition:transform .15s ease,box-shadow .15s ease,filter .15s ease}\r\n        .ec-btn:hover{filter:brightness(1.04);transform:translateY(-1px);box-shadow:0 18px 34px -8px rgba(229,114,15,.66)}\r\n        .ec-btn:active{transform:translateY(0)}\r\n    </style>");
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\r\n");
            __builder.OpenElement(10, "body");
            __builder.OpenComponent<Routes>(11);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
