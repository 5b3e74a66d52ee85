using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PririDex.SharedComponents.Application;
using PririDex.Common.Objects.ProfileCard;

namespace PririDex.SharedComponents.ProfileCard.Model;

public partial class ProfileCardPageModel : ObservableObject, IDisposable
{
    public ProfileCardPageModel(ProfileCardModel profileCardModel, PcTabPage profileCardPage)
    {
        _profileCardPage = profileCardPage;
        _profileCard = profileCardModel;
        ScriptActivity.Changed += profileCardModel.NotifyPageScriptActivityChanged;

        // Case-insensitive prefix test, so "Flyout..." and "FLYOUT..." both mark the page as a
        // flyout; a null Description throws here.
        IsFlyoutPage = profileCardPage.Description.ToUpper().StartsWith("FLYOUT");

        List<ProfileCardControlModel> cts = [];
        for (var i = 0; i < profileCardPage.Controls.Count; i++)
        {
            // Each control is subscribed before sorting so IsRequired and ControlRight changes
            // reach this page regardless of final order.
            var item = new ProfileCardControlModel(this, profileCardPage.Controls[i]);
            item.PropertyChanged += ControlOnPropertyChanged;
            cts.Add(item);
        }

        // Negated comparison sorts by ZPos descending: ZPos 5, 2, 9 become 9, 5, 2, so Controls,
        // BackgroundControls and ValueControls all keep that order.
        cts.Sort((x, y) => x.Control.ZPos.CompareTo(y.Control.ZPos) * -1);
        foreach (var item in cts)
        {
            _controls.Add(item);
            // Types 1, 4 and 20 go to BackgroundControls and every other type to ValueControls;
            // each control lands in exactly one of the two lists.
            if (item.Control.Type is 1 or 4 or 20)
            {
                BackgroundControls.Add(item);
            }
            else
            {
                ValueControls.Add(item);
            }
        }

        // Runs once after Controls is filled; later changes only come through ControlRight
        // notifications.
        RecomputeHasVisibleControls();
    }


    public bool IsFlyoutPage { get; }

    /// <summary>
    /// True when the page should render a tab AND a panel. Hidden pages are skipped by
    /// <see cref="ProfileCardTabIndexMapper"/> so tabindex always points to a visible panel.
    /// </summary>
    public bool IsRendered => !IsFlyoutPage && HasVisibleControls;

    [ObservableProperty] private ObservableCollection<ProfileCardControlModel> _controls = [];
    [ObservableProperty] private ProfileCardModel _profileCard;
    [ObservableProperty] private PcTabPage _profileCardPage;
    [ObservableProperty] private bool _isRequired;

    /// <summary>
    /// True if at least one control on this page has a Right type other than
    /// <see cref="PcRightType.None"/>, or if the page has no controls at all.
    /// A page whose every control is hidden contributes no visible UI, so the UI hides
    /// the surrounding tab header.
    /// </summary>
    [ObservableProperty] private bool _hasVisibleControls = true;

    public List<ProfileCardControlModel> BackgroundControls { get; } = [];
    public List<ProfileCardControlModel> ValueControls { get; } = [];

    /// <summary>
    /// Activity state of scripts launched from controls on this page. Changes are forwarded
    /// to the hosting <see cref="ProfileCardModel"/>.
    /// </summary>
    public ViewScriptActivity ScriptActivity { get; } = new();

    private void ControlOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Rescans all controls rather than trusting the sender, so the page stays required
            // while any other control is still required.
            case nameof(ProfileCardControlModel.IsRequired):
                var required = false;
                foreach (var control in Controls)
                    if (control.IsRequired)
                    { 
                        required = true;
                        break;
                    }

                IsRequired = required;
                break;

            case nameof(ProfileCardControlModel.ControlRight):
                RecomputeHasVisibleControls();
                break;
        }
    }

    private void RecomputeHasVisibleControls()
    {
        // An empty page counts as visible so it still gets a tab.
        if (Controls.Count == 0)
        {
            HasVisibleControls = true;
            return;
        }

        bool anyVisible = false;

        foreach (var control in Controls)
        {
            if (control.ControlRight != PcRightType.None)
            {
                anyVisible = true;
                break;
            }
        }

        HasVisibleControls = anyVisible;
    }

    /// <summary>
    /// Unregisters every control's property-changed subscription, disposes the controls
    /// and clears the control list.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribing before Dispose keeps notifications raised during disposal from reaching
        // this page.
        foreach (var control in Controls)
        {
            control.PropertyChanged -= ControlOnPropertyChanged;
            control.Dispose();
        }
        Controls.Clear();
    }
}
