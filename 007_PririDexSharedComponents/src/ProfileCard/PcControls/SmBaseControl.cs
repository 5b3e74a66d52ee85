/*
 * Base class for profile-card control components that keeps each one in sync with its bound
 * control model. When parameters are set, it moves its PropertyChanged subscription from the old
 * model to the new one, which it keeps in _controlModel. It then rebuilds an absolutely positioned
 * style from the model's geometry and rights, raises UpdateUi and re-renders. Rights and color
 * changes repeat that rebuild, and disposal removes the subscription. It also works out edit
 * permission and background colors from the rights color, the stored Win32 color or theme options.
 */
using System.ComponentModel;
using System.Drawing;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects;
using PririDex.Common.Identity;
using Microsoft.AspNetCore.Components;
using System.Threading.Tasks;
using System;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Models.DisplaySettings;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.Common.Objects.Delegates;

namespace PririDex.SharedComponents.ProfileCard.PcControls
{
  public abstract class SmBaseControl : SeltavanComponentBase
  {
    [Inject]
    public IAccountManagement StateProvider { get; set; }

    [Inject]
    public ThemeFactory ThemeFactory { get; set; }

    readonly PcControl _control;

    [Parameter][EditorRequired]
    public ProfileCardControlModel ControlModel { get; set; }

    ProfileCardControlModel _controlModel;
    bool _disposedValue;

    protected override void OnParametersSet()
    {
      // Unsubscribe from the previous model first, so a replaced model no longer triggers updates
      // on this component.
      if (_controlModel is not null)
      {
        _controlModel.PropertyChanged -= controlModel_PropertyChanged;
      }

      _controlModel = ControlModel;
      if (_controlModel is not null)
      {
        _controlModel.PropertyChanged += controlModel_PropertyChanged;
      }

      UpdateControlAsync();
    }

    void controlModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Rights and rights-color changes affect visibility and color, so they rebuild the style;
      // "Disposed" only needs a re-render.
      if (e.PropertyName is "UpdateRight" or "ControlRightColor")
      {
        UpdateControlAsync();
        return;
      }

      if (e.PropertyName == "Disposed")
      {
        StateHasChanged();
      }
    }

    public PcRightType GetControlRight()
    {
      return ControlModel.GetControlRight();
    }

    public bool CanUpdate()
    {
      // Update right grants editing, but ReadOnly == 1 or a system control clears it; later checks
      // only ever clear the flag.
      bool canEdit = false;

      if (GetControlRight() >= PcRightType.PcRight_Update)
      {
        canEdit = true;
      }

      if (ControlModel?.Control?.ReadOnly == 1)
      {
        canEdit = false;
      }

      if (ControlModel.IsSystemControl())
      {
        canEdit = false;
      }

      return canEdit;
    }

    public Color BackColor
    {
      get
      {
        // Precedence is the rights color, then a non-negative stored Win32 color, then
        // transparent; Win32 0x0000FF is red because the low byte is red.
        if (ControlModel.ControlRightColor.HasValue)
        {
          return ControlModel.ControlRightColor.Value;
        }
        else if (ControlModel.Control.Color > -1)
        {
          return ColorTranslator.FromWin32(ControlModel.Control.Color);
        }
        return Color.Transparent;
      }
    }

    public virtual string GetBackColorCss(string addOptions = "")
    {
      string returnValue = "background-color: ";

      if (BackColor.IsEmpty || BackColor == Color.Transparent)
      {
        returnValue += "transparent " + addOptions + ";";
      }
      else
      {
        // Alpha is dropped: red with addOptions "!important" gives "background-color: #FF0000
        // !important;".
        returnValue += $"#{BackColor.R:X2}{BackColor.G:X2}{BackColor.B:X2} " + addOptions + ";";
      }
      return returnValue;
    }

    /// <summary>
    /// Background color for read-only and view controls.
    /// </summary>
    protected string GetNonEditBackgroundColor()
    {
      if (StateProvider != null && ThemeFactory != null)
      {
        OptionModel options = StateProvider.GetOptions();
        if (options != null)
        {
          string color = options.GetProfileCardNonEdit(ThemeFactory);
          // In update mode the read-only theme color replaces the non-edit color; it is also the
          // fallback when the non-edit color is empty.
          if ((ControlModel.ProfileCardPage?.ProfileCard.IsInUpdateMode ?? false) || string.IsNullOrEmpty(color))
          {
            color = options.GetProfileCardReadonlyColor(ThemeFactory);
          }
          if (!string.IsNullOrEmpty(color))
          {
            return color;
          }
        }
      }
      // Reached when a service, the options or both theme colors are missing; 0xD7FFFF yields
      // "#FFFFD7".
      return $"#{ReadonlyBackColor.R:X2}{ReadonlyBackColor.G:X2}{ReadonlyBackColor.B:X2}";
    }

    protected Color ReadonlyBackColor { get; } = ColorTranslator.FromWin32(0xD7FFFF);

    string _controlStyle = "position:absolute;";
    [Parameter]
    public string ControlStyle
    {
      get => _controlStyle;
      set
      {
        _controlStyle = value;
      }
    }

    public event AsyncEventHandler<PcControl> UpdateUi;

    private async Task UpdateControlAsync()
    {
      try
      {
        // A null Control leaves empty values such as "left:px".
        ControlStyle = $"position:absolute; left:{ControlModel.Control?.Left}px; top:{ControlModel.Control?.Top}px; width:{ControlModel.Control?.Width}px; height:{ControlModel.Control?.Height}px; margin: 0px;";
        if (this.GetControlRight() == PcRightType.PcRight_None)
        {
          // No rights hides the control with display:none while it stays in the markup.
          ControlStyle += " display: none;";
        }

        await InvokeUpdateUi();
        // InvokeAsync runs the re-render through the component's dispatcher, since this path is
        // also reached from PropertyChanged handlers.
        await InvokeAsync(StateHasChanged);
      }
      catch (Exception ex)
      {
        Sentry.SentrySdk.CaptureException(ex);
      }
    }

    private async Task InvokeUpdateUi()
    {
      if (UpdateUi != null)
      {
        // Handlers receive the control of the current model.
        await UpdateUi(this, ControlModel?.Control);
      }
    }

    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
      // The flag makes the unsubscribe happen once, while base disposal still runs on every call.
      if (!_disposedValue)
      {
        if (disposing)
        {
          if (_controlModel is not null)
          {
            _controlModel.PropertyChanged -= controlModel_PropertyChanged;
          }
        }
        _disposedValue = true;
      }

      await base.DisposeAsyncCore(disposing);
    }
  }
}
