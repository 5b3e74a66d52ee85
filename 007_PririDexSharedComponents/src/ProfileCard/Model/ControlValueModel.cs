/*
 * Holds one observable field value on a profile card and connects it to its owning
 * ObjectDataModel. When Value changes, the generated change hook pushes the change to the data
 * model through UpdateControls, unless the data model is busy updating. It also flags the
 * projection-based DisplayValues for a refresh. Required-state checks go to a subscribed
 * CheckRequired handler if there is one; otherwise the card pages are scanned. Dispose drops the
 * data model reference, so afterwards the calls that forward to it do nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PririDex.Common.Objects;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects.Delegates;

namespace PririDex.SharedComponents.ProfileCard.Model;

public partial class ControlValueModel : ObservableObject, IDisposable
{
    private ObjectDataModel? _dataModel;
    [ObservableProperty]
    private object? _value;
    [ObservableProperty]
    private bool _isInUpdateMode;
    [ObservableProperty]
    private bool _DisplayColumnsNeedUpdate;

    public ControlValueModel(ObjectDataModel model)
    {
        _dataModel = model;
        DisplayValues = [];
    }

    /// <summary>
    /// Resets the flag first, then asks the data model to refresh this value's display columns;
    /// after Dispose it completes at once.
    /// </summary>
    public Task UpdateDisplayColumnsAsync()
    {
        DisplayColumnsNeedUpdate = false;
        if (ObjectDataModel != null)
        {
            return ObjectDataModel.UpdateDisplayColumnsAsync(this);
        }
        return Task.CompletedTask;
    }

    public ObjectDataModel? ObjectDataModel => _dataModel;
    public ControlValueModel? ParentValue { get; set; }
    public List<ControlValueModel> DisplayValues { get; set; }
    public ClassColumn? ClassColumn { get; set; }
    public int ProjectionId { get; set; }

    /// <summary>
    /// A CheckRequired handler takes precedence over the scan. Otherwise it looks for a control
    /// bound to ClassColumn's name with a Required right while Value is null or prints as empty,
    /// and it also marks that control's page. Any exception during the scan is swallowed and leaves
    /// IsRequired false.
    /// </summary>
    public async Task CheckIfRequired()
    {
        RequiredEventArgs args = new RequiredEventArgs();
        if (CheckRequired != null)
        {
            await CheckRequired(this, args);
        }
        else if (ClassColumn != null)
        {
            if (_dataModel?.PcModel != null)
                try
                {
                    for (int i = 0; i < _dataModel.PcModel.CardPages.Count; i++)
                    {
                        ProfileCardPageModel p = _dataModel.PcModel.CardPages[i];
                        for (int c = 0; c < p.Controls.Count; c++)
                        {
                            if (!string.IsNullOrEmpty(p.Controls[c].Control.ColumnName) && p.Controls[c].Control.ColumnName == ClassColumn.Name && p.Controls[c].GetControlRight() == PcRightType.Required && (Value == null || string.IsNullOrEmpty(Value.ToString())))
                            {
                                args.IsRequired = true;
                                p.IsRequired = true;
                                break;
                            }
                        }
                        // The inner break only leaves the control loop, so this stops the page
                        // loop too.
                        if (args.IsRequired) break;
                    }
                }
                catch { }
        }
        IsRequired = args.IsRequired;
    }

    public Type? ValueType { get; set; }

    /// <summary>
    /// The Column Name
    /// </summary>
    public string? Column { get; set; }
    public string? ControlId { get; set; }

    public bool IsDifferent { get; set; }
    public bool IsRequired { get; private set; }

    /// <summary>
    /// Linear search that returns the first display value with a matching ProjectionId, or null.
    /// </summary>
    public ControlValueModel? GetDisplayValue(int projectionId)
    {
        foreach (ControlValueModel m in DisplayValues)
        {
            if (m.ProjectionId == projectionId)
                return m;
        }
        return null;
    }

    public async Task OnDoubleClick()
    {
        if (_dataModel != null)
        {
            await _dataModel.OnDoubleClick(this);
        }
    }

    /// <summary>
    /// Runs after the generated Value setter changes the value, and does nothing without a Column.
    /// Outside a data-model update, the change is pushed and IsDifferent is set. During an update,
    /// only a cleared value is pushed, with the flag true.
    /// </summary>
    partial void OnValueChanged(object? value)
    {
        if (Column != null)
        {
            // Only raised in update mode when display values exist; UpdateDisplayColumnsAsync
            // clears it.
            if (IsInUpdateMode && DisplayValues.Count > 0)
                DisplayColumnsNeedUpdate = true;
            if (_dataModel == null)
                return;
            if (!_dataModel.IsUpdating)
            {
                _dataModel.UpdateControls(Column, false);
                IsDifferent = true;
                return;
            }
            if (Value == null)
                _dataModel.UpdateControls(Column, true);
        }
    }

    public event AsyncEventHandler<RequiredEventArgs>? CheckRequired;
    public void Dispose()
    {
        _dataModel = null;
    }
}
