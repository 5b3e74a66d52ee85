/*
 * Wraps child content in a div and turns each mouse click on it into an OnClick invocation, but
 * only while IsActive is true; the handler always receives null instead of swipe data.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PririDex.SharedComponents.Core;

namespace PririDex.SharedComponents.Controls
{
    public class SmClickControl : SeltavanComponentBase
    {
        #region Properties

        [Parameter]
        public RenderFragment ChildContent { get; set; }

        [Parameter]
        public EventCallback<SwipeEventArgs> OnClick { get; set; }

        /// <summary>
        /// Defaults to true, so clicks are forwarded unless a parent explicitly sets it false.
        /// </summary>
        [Parameter]
        public bool IsActive { get; set; } = true;

        #endregion

        #region Rendering

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", Id);
            // A null Class still concatenates, leaving just "Sm-ClickControl ".
            builder.AddAttribute(2, "class", "Sm-ClickControl " + Class);
            builder.AddAttribute(3, "style", Style);
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MainTouchStart));
            builder.AddContent(5, ChildContent);
            builder.CloseElement();
        }

        #endregion

        #region Methodes

        private async Task MainTouchStart(MouseEventArgs t)
        {
            // While inactive the click is dropped and OnClick is not invoked.
            if (!IsActive) return;

            await OnClick.InvokeAsync(null);
        }

        #endregion
    }
}
