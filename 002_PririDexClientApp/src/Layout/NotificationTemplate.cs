using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.Blazor.Components;

namespace PririDex.ClientApp.Layout
{
    /// <summary>
    /// Body of a layout notification (the notification's own frame shows icon and close button):
    /// the notice text.
    /// </summary>
    public class NotificationTemplate : ComponentBase
    {
        [Parameter]
        public NotificationModel? NotificationModel { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "sm-notification-text");
            builder.AddContent(2, NotificationModel?.Text);
            builder.CloseElement();
        }
    }
}
