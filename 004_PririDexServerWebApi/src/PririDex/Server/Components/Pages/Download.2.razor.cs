using Microsoft.AspNetCore.Components;

namespace PririDex.Server.Components.Pages
{
    [Route("/")]
    public partial class Download : ComponentBase { }
}
