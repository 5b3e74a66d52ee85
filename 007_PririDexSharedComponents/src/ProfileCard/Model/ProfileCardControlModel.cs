/*
 * Models one control on a profile card page: its layout, its bound value and the access right the
 * current user has to it. The constructor scales table controls, asks the card's object data model
 * for the value when the card's class has the control's column, then computes the right. Rights
 * are collected once from the control's group rights for the user's groups and cached, the
 * strongest one wins, and a conditioned right is resolved by evaluating formulas through the data
 * model. The right is recomputed when the bound value changes, only if conditioned rights were
 * found, or whenever UpdateRight changes. Dispose detaches the value handler and drops the page
 * and value references.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using CommunityToolkit.Mvvm.ComponentModel;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects.ProfileCard.Enum;

namespace PririDex.SharedComponents.ProfileCard.Model;

public partial class ProfileCardControlModel : ObservableObject, IDisposable
{
    [ObservableProperty] private ProfileCardPageModel? _profileCardPage;

    [ObservableProperty] private PcControl _control;

    [ObservableProperty] private bool _isInUpdateMode;
    [ObservableProperty] private bool _isRequired;
    [ObservableProperty] private ControlValueModel? _controlValue;
    [ObservableProperty] private PcRightType _controlRight = PcRightType.EditRight;
    [ObservableProperty] private Color? _controlRightColor;
    private List<PcControlRight>? _controlRights;
    private bool _hasConditionedRights;

    [ObservableProperty] private bool _updateRight;

    [ObservableProperty] private int _viewCount = -1;

    [ObservableProperty] private bool _disposed;

    public ProfileCardControlModel(ProfileCardPageModel profileCardPageModel, PcControl profileCardControl)
    {
        _profileCardPage = profileCardPageModel;
        _control = profileCardControl;
        // Table data controls get 20% more width and height, truncated by the int cast: a width of
        // 101 becomes 121.
        if (_control.Type == (int)ControlType.TableData)
        {
            _control.Width = (int)(_control.Width * 1.2);
            _control.Height = (int)(_control.Height * 1.2);
        }

        if (_profileCardPage.ProfileCard.Class != null &&
            _profileCardPage.ProfileCard.ClassManager.HasColumn(_profileCardPage.ProfileCard.Class,
                _control.ColumnName) && _profileCardPage.ProfileCard.ObjDataModel != null)
        {
            // The backing field is set directly here, so OnControlValueChanging does not run and
            // the handler has to be attached by hand.
            _controlValue = _profileCardPage.ProfileCard.ObjDataModel.GetControlValue(_control,
                _profileCardPage.ProfileCard.Class, _profileCardPage.ProfileCard.ClassManager);
            if (_controlValue != null)
            {
                _controlValue.PropertyChanged += ControlValue_PropertyChanged;
            }
        }

        // A failure while computing rights leaves the control editable and is reported to
        // telemetry instead of failing construction.
        try
        {
            _controlRight = GetControlRight();
        }
        catch (Exception ex)
        {
            _controlRight = PcRightType.EditRight;
            ProfileCardTelemetry.Capture(ex, "ProfileCardControlModel.GetControlRight");
        }
    }

    private void ControlValue_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // _hasConditionedRights is only set once GetControlRight has built the rights cache, so
        // value changes before that never trigger a recompute.
        if (e.PropertyName is nameof(ControlValue.Value) && _hasConditionedRights)
        {
            try
            {
                ControlRight = GetControlRight();
            }
            catch (Exception ex)
            {
                ProfileCardTelemetry.Capture(ex, "ProfileCardControlModel.ControlValue_PropertyChanged");
            }
        }
    }

    public List<PcControlRight>? GetControlRights()
    {
        return _controlRights;
    }

    /// <summary>
    /// Matches are exact and case-sensitive, and a null or empty column name is never a system
    /// control.
    /// </summary>
    public bool IsSystemControl()
    {
        var result = false;
        var colName = Control.ColumnName;
        if (!string.IsNullOrEmpty(colName))
        {
            if (colName.Equals("USER_ID_MOD")
                || colName.Equals("MODIFICATION_DATE")
                || colName.Equals("USER_OBJECT_ID")
                || colName.Equals("CREATION_DATE")
                || colName.Equals("CLASS_ID")
                || colName.Equals("OBJECT_ID")
                || colName.Equals("ADMIN_USER_MOD")
                || colName.Equals("ADMIN_MOD_DATE"))
                result = true;
        }

        return result;
    }

    public PcRightType GetControlRight()
    {
        // Without a page or a user, EditRight is returned and nothing is cached, so a later call
        // can still build the cache.
        if (ProfileCardPage is null || ProfileCardPage.ProfileCard.UserContext is null)
            return PcRightType.EditRight;

        // The rights list is built only on the first call that has a user. Later calls reuse it,
        // so changes to the user's groups are not picked up.
        if (_controlRights is null)
        {
            var rights = new List<PcControlRight>();

            User u = ProfileCardPage.ProfileCard.UserContext;
            if (u.Groups != null)
                for (var i = 0; i < u.Groups.Count; i++)
                {
                    var userGr = u.Groups[i].Id;
                    for (var j = 0; j < Control.GroupRights.Count; j++)
                        if (Control.GroupRights[j].GroupId == userGr)
                            rights.AddRange(Control.GroupRights[j].ControlRights);
                }

            // A user whose groups have no entries on this control falls back to a single
            // EditRight.
            if (rights.Count == 0)
            {
                var rig = new PcControlRight { Right = PcRightType.EditRight };
                rights.Add(rig);
            }

            _controlRights = rights;
            // Comparisons rely on the numeric order of PcRightType. The flag is true only when
            // ConditionedRight outranks every other right found.
            var highestRight = PcRightType.ReadRight;
            for (var i = 0; i < _controlRights.Count; i++)
            {
                if (_controlRights[i].Right > highestRight)
                    highestRight = _controlRights[i].Right;
            }

            _hasConditionedRights = highestRight == PcRightType.ConditionedRight;
        }

        //Aggregate the rights together from all the groups the user is a part of, the strongest right takes precedence
        var right = PcRightType.ReadRight;
        for (var i = 0; i < _controlRights.Count; i++)
        {
            if (_controlRights[i].Right > right)
                right = _controlRights[i].Right;
        }

        // In the conditioned path the result starts at ReadRight, and every condition XML on a
        // conditioned entry is loaded into one dictionary keyed by the right it grants.
        if (right == PcRightType.ConditionedRight)
        {
            bool anyConditionMet = false;
            right = PcRightType.ReadRight;
            Color? rightColor = null;
            var conditionedRights = new Dictionary<PcRightType, OadfRight>();
            if (_controlRights != null)
            {
                for (var i = 0; i < _controlRights.Count; i++)
                {
                    if (_controlRights[i].Right == PcRightType.ConditionedRight
                        && !string.IsNullOrWhiteSpace(_controlRights[i].Condition)
                        && ProfileCardPage.ProfileCard.Class != null)
                    {
                        OadfRight.LoadRightsFromXml(ref conditionedRights, _controlRights[i].Condition ?? "",
                            ProfileCardPage.ProfileCard.ClassManager, ProfileCardPage.ProfileCard.Class);
                    }
                }
            }

            foreach (PcRightType rightKey in conditionedRights.Keys)
            {
                var ids = new List<string>();
                // ToString fills ids with the identifiers the formula uses. These are registered
                // with the data model together with this model before the formula is evaluated.
                var calculation = conditionedRights[rightKey].ToString(ref ids);
                if (string.IsNullOrWhiteSpace(calculation) || ProfileCardPage is null ||
                    ProfileCardPage.ProfileCard.ObjDataModel is null)
                    continue;

                ProfileCardPage.ProfileCard.ObjDataModel.RegisterOadfControls(calculation, ids, this);
                var result = ProfileCardPage.ProfileCard.ObjDataModel.GetFormulaResult(calculation);

                // A colored right expects an int result, and int.MinValue means the condition is
                // not met. Any other value is an ARGB color, so -65536 gives opaque red.
                if (rightKey == PcRightType.ColoredRight)
                {
                    if (result is int colorInt)
                    {
                        var rightColorInt = (int)result;
                        if (rightColorInt > int.MinValue)
                        {
                            anyConditionMet = true;
                            if (right < rightKey)
                            {
                                rightColor = Color.FromArgb((int)result);
                                right = rightKey;
                            }
                        }
                    }
                }
                else
                {
                    // Other rights need a true result. A stronger right replaces a weaker one and
                    // clears any color. A met ReadRight stops the loop, so keys after it are not
                    // evaluated.
                    if (result is bool truth)
                    if (truth)
                    {
                        anyConditionMet = true;
                        if (right < rightKey)
                        {
                            rightColor = null;
                            right = rightKey;
                        }

                        if (rightKey == PcRightType.ReadRight)
                            break;
                    }
                }
            }

            // If no condition holds, the control is editable. The color is still assigned below,
            // as null in that case.
            if (!anyConditionMet)
            {
                right = PcRightType.EditRight;
            }

            // The color is only set on this path. A right that is not conditioned leaves the
            // earlier color in place.
            ControlRightColor = rightColor;
        }

        if (right == PcRightType.ConditionedRight)
        {
            // This shouldn't happen, but just to be safe
            return PcRightType.EditRight;
        }

        return right;
    }


    /// <summary>
    /// Setting ControlValue to null goes through OnControlValueChanging, which detaches the handler
    /// from the current value again.
    /// </summary>
    public void Dispose()
    {
        if (ControlValue != null)
        {
            ControlValue.PropertyChanged -= ControlValue_PropertyChanged;
        }

        ProfileCardPage = null;
        ControlValue = null;
    }

    /// <summary>
    /// Moves the subscription from the old value to the new one, so each assignment through the
    /// property leaves only the current value subscribed.
    /// </summary>
    partial void OnControlValueChanging(ControlValueModel? value)
    {
        if (_controlValue != null)
        {
            _controlValue.PropertyChanged -= ControlValue_PropertyChanged;
        }

        if (value != null)
        {
            value.PropertyChanged += ControlValue_PropertyChanged;
        }
    }

    /// <summary>
    /// The new value is ignored; changing UpdateRight only serves to recompute the right, and the
    /// cached rights list is reused.
    /// </summary>
    partial void OnUpdateRightChanged(bool value)
    {
        try
        {
            ControlRight = GetControlRight();
        }
        catch (Exception ex)
        {
            ProfileCardTelemetry.Capture(ex, "ProfileCardControlModel.OnUpdateRightChanged");
        }
    }
}
