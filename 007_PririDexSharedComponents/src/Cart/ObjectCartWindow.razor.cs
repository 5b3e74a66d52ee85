/*
 * Shows a modal cart window whose grid rows are built from descriptions the server returns for a
 * set of object keys. The user can delete rows or link all rows to a current object. ShowWindow
 * has to run first, because it stores the current object and the selected object keys that linking
 * reads. Deleting a row removes its key from the account's cart and from the grid list. Linking
 * removes every listed key from the cart, joins the keys into pipe-terminated strings inside an
 * AuswahlObjekte settings object, serializes that to JSON and passes it to ExecuteCommandAsync for
 * the current object.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Generic;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.Services;
using System.Text.Json;
using Telerik.Blazor.Components;


namespace PririDex.SharedComponents.Cart
{
    public partial class ObjectCartWindow : SeltavanComponentBase
    {
        /// <summary>
        /// Stays null until the component has rendered its window, so each method checks it before
        /// it changes visibility.
        /// </summary>
        private SmModalWindow? _baseWindow;
        private TelerikGrid<CartItems>? _grid;

        private string WindowLeft { get; set; } = "";
        private string WindowTop { get; set; } = "";

        [Inject]
        private IAccountManagement StateProvider { get; set; } = null!;

        [Inject]
        private IImageCacheService ImageCacheService { get; set; } = null!;
        [Inject]
        private IHelperService HelperService { get; set; } = null!;
        [Inject]
        private ICameraService CameraService { get; set; } = null!;
        [Inject]
        private SplashScreenHandler Splash { get; set; } = null!;
        [Inject]
        private MemoryLogger Logger { get; set; } = null!;
        [Inject]
        private ThemeFactory ThemesFactory { get; set; } = null!;

        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;

        [Inject]
        private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
        [Inject]
        private ClipboardService ClipboardService { get; set; } = null!;
        [Inject]
        private BasicObjectManager Bom { get; set; } = null!;

        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; } = null!;

        [Inject]
        private IJSRuntime Js { get; set; } = null!;

        /// <summary>
        /// Rows bound to the grid. ShowWindow rebuilds them each time, and Link_Clicked sends every
        /// row to be linked.
        /// </summary>
        private List<CartItems> CartItemList { get; set; } = new List<CartItems>();

        /// <summary>
        /// Both fields are set only by ShowWindow when it opens the window. Until then Link_Clicked
        /// finds them null and does nothing.
        /// </summary>
        private BasicObject? _currentObject;
        private List<string>? _currentObjects;

        /// <summary>
        /// Returns without any change when the window isn't rendered yet or the account's cart is
        /// empty, so the previous rows stay in place. The descriptions are requested for
        /// objectKeys, not for keys read from the cart.
        /// </summary>
        public async Task ShowWindow(BasicObject currentObject, List<string> currentObjects, List<string> objectKeys)
        {
            if (_baseWindow != null && StateProvider.GetCartListCount() > 0)
            {
                // Cleared before the request. If the response is null or its dictionary is null or
                // empty, the window still opens, with an empty grid.
                CartItemList.Clear();
                _currentObject = currentObject;
                _currentObjects = currentObjects;

                var req = new PostData<GetObjectDescriptionResponse>(StateProvider);
                var request = new GetObjectDescriptionRequest
                {
                    Token = StateProvider.GetTokenId(),
                    ObjectKeys = objectKeys,
                };

                var options = StandardSerializerOptions.GetOptions();

                var response = await req.PostDataObject("HandleObject/GetObjectDescription", StateProvider.GetHttpClient(), request, typeof(GetObjectDescriptionRequest), options);
                if (response != null)
                {
                    var objectDescription = response.ObjectDescription;
                    if (objectDescription != null)
                    {
                        if (objectDescription.Count > 0)
                        {
                            foreach (var objectKey in response.ObjectDescription.Keys)
                            {
                                // Only the server object type from the unwrapped key becomes
                                // ClassId. The full key is kept, because deleting and linking work
                                // with it.
                                BasicObjectManager.UnwrapKey(objectKey, out int serverObjectType, out int internalObjectId);

                                var cartItem = new CartItems
                                {
                                    ClassId = serverObjectType,
                                    Key = objectKey,
                                    Description = response.ObjectDescription[objectKey]
                                };

                                CartItemList.Add(cartItem);
                            }
                        }
                    }
                }

                // Made visible only after the list is filled, so the first render already shows
                // the rows.
                _baseWindow.IsVisible = true;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Acts on the first item of the grid command only. A null key is passed to the cart as an
        /// empty string, and every list row with the same key is then removed.
        /// </summary>
        private void DeleteHandler(GridCommandEventArgs args)
        {
            var dataItem = args.Items.FirstOrDefault() as CartItems;

            if (dataItem == null)
                return;

            StateProvider.RemoveItemFromCartList(dataItem.Key ?? "");

            for (int i = 0; i < CartItemList.Count; i++)
            {
                if (CartItemList[i].Key == dataItem.Key)
                {
                    CartItemList.RemoveAt(i);
                    // Steps back after RemoveAt so the element that moved into index i is also
                    // checked. For example, matching rows at 2 and 3 are both removed.
                    i--;
                }
            }

            StateHasChanged();
        }

        /// <summary>
        /// Only hides the window. The rows and the stored current objects stay as they are for the
        /// next open.
        /// </summary>
        private async Task Close_Clicked(MouseEventArgs obj)
        {
            if (_baseWindow != null)
            {
                _baseWindow.IsVisible = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Runs only when the window exists and ShowWindow has stored both the current object and
        /// the selected keys. The window is hidden before the command is built.
        /// </summary>
        private async Task Link_Clicked(MouseEventArgs obj)
        {
            if (_baseWindow != null)
            {
                if (_currentObject != null)
                {
                    if (_currentObjects != null)
                    {
                        _baseWindow.IsVisible = false;

                        if (_currentObject != null)
                        {

                            string currentObjectKey =  _currentObject.GetKey();

                            string selectedObjects = string.Empty;
                            string toLinkObject = string.Empty;

                            // Each key is followed by a pipe, so ["A","B"] gives "A|B|", and
                            // ViewName below becomes "ALL|A|B|".
                            for (int i = 0; i < _currentObjects.Count; i++)
                            {
                                selectedObjects += $"{_currentObjects[i]}|";
                            }

                            // Each row is removed from the account's cart and appended to
                            // toLinkObject in list order. CartItemList itself is not cleared here.
                            for (int i = 0; i < CartItemList.Count; i++)
                            {
                                await StateProvider.RemoveItemFromCartList(CartItemList[i].Key ?? "");
                                toLinkObject += $"{CartItemList[i].Key}|";
                            }

                            // KSel carries the cart keys to link, and ViewName carries the
                            // selected objects, each prefixed with "ALL|". The flags request log
                            // and H links with multiselect, and every other option is empty or
                            // false.
                            AuswahlObjekte auswahlObjekte = new AuswahlObjekte()
                            {
                                Name = "AuswahlObjekte",
                                CurrentObject = currentObjectKey,
                                StatusText = "",
                                MakeLogLink = true,
                                MakeHLink = true,
                                SelAsPar = true,
                                GetLogLinks = false,
                                LinkFromClass = "",
                                GetHLinks = false,
                                LogLinksAsH = false,
                                HLinksAsLog = false,
                                CopyObject = false,
                                KSel = $"ALL|{toLinkObject}",
                                ViewName = $"ALL|{selectedObjects}",
                                QuerySql = "",
                                ViewTitle = "",
                                ViewType = 1,
                                StrKSel = "",
                                KZiel = "",
                                AddAsDepend = false,
                                Multiselect = true,
                                VorfilterFrom = "",
                                VorfilterTo = "",
                                FilterMode = "",
                                AuswahlMode = "",
                                TxtAuswahl = false
                            };

                            var cm = StateProvider.GetClassManager();

                            // The command runs only when a class manager exists and returns a
                            // class for the current object's ClassId. The cart removals above
                            // happen either way.
                            if (cm != null)
                            {
                                var objClass = cm.GetClass(_currentObject.ClassId);
                                if (objClass != null)
                                {
                                    // These settings serialize the selection with the
                                    // TypeConverter added and indented output.
                                    var options = new JsonSerializerOptions()
                                    {
                                        WriteIndented = true,
                                        Converters =
                                        {
                                            new TypeConverter()
                                        },
                                    };
                                    // The command receives the current object as Sender and the
                                    // serialized selection as a JSON string in Generic.
                                    var executeScriptArgs = new ExecuteScriptArgs
                                    {
                                        Sender = _currentObject,
                                        Generic = JsonSerializer.Serialize<AuswahlObjekte>(auswahlObjekte, options)
                                    };

                                    await StateProvider.ExecuteCommandAsync(_currentObject, executeScriptArgs);
                                }
                            }
                        }

                        // Re-renders so the hidden window takes effect, whether or not the command
                        // ran.
                        await InvokeAsync(StateHasChanged);
                    }
                }
            }
        }
    }
}
