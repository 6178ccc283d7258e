using System;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

using TrailApp.Data;
using Trail.Data.Entities;
using TrailApp.Localization;
using TrailApp.Services;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

/// <summary>
/// Code-behind for <see cref="HouseholdView"/> — the "manage your household"
/// surface for a synced account.
///
/// All of the real work lives in <see cref="HouseholdViewModel"/>: loading
/// members, generating a household join invite, approving or declining a
/// pending device, and merging two member profiles. This view just wires up
/// the XAML buttons and resets its transient form fields when it leaves the
/// visual tree.
/// </summary>
public partial class HouseholdView : UserControl
{
    public HouseholdView()
    {
        // This must run before the handlers are wired, because InviteLinkBox is only assigned by
        // InitializeComponent.
        InitializeComponent();

        // Reset the transient form whenever this page leaves the visual tree.
        DetachedFromVisualTree += OnDetachedFromVisualTree;
        // Ctrl+V in the invite-link box pastes (even when read-only) and copies the generated link.
        InviteLinkBox.AddHandler(
            global::Avalonia.Input.InputElement.KeyDownEvent,
            OnInviteLinkBoxKeyDown,
            global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Reset when the page goes away, since the same instance is reused
        // when the page is shown again. The named controls are checked first
        // in case they have not been assigned yet.
        if (InviteLinkBox is null) return;
        Reset();
    }

    /// <summary>
    /// Back to a neutral empty state — cleared message and form fields.
    /// Called whenever this page leaves the visual tree.
    /// </summary>
    public void Reset()
    {
        var vm = (HouseholdViewModel?)DataContext;
        if (vm is null) return;

        // Reset is skipped entirely without a view model, so the form controls are only cleared
        // while one is attached.
        vm.CurrentMessage = null;

        InviteLinkHeading.IsVisible = false;
        InviteBox.IsVisible = false;
        InviteExpires.IsVisible = false;
        InviteLinkBox.Text = "";

        MergeSubHeading.IsVisible = false;
        // The pickers get empty arrays rather than null, so they clear their items and any
        // selection from the previous visit.
        MergeKeeper.ItemsSource = Array.Empty<Member>();
        MergeLoser.ItemsSource = Array.Empty<Member>();
        MergeBox.IsVisible = false;
    }

    /// <summary>
    /// Reload everything the household view is showing via
    /// <see cref="HouseholdViewModel.RefreshAsync"/> and rebuild the
    /// merge picker's lists from the fresh member set.
    /// </summary>
    public async void Reload()
    {
        var vm = (HouseholdViewModel?)DataContext;
        if (vm is null) return;

        try
        {
            await vm.RefreshAsync();
        }
        catch (Exception ex)
        {
            // RefreshAsync already swallows its own DB failures into
            // ErrorMessage; this only guards against a widening of that
            // catch shape later and should never throw on UI work.
            System.Diagnostics.Debug.WriteLine(
                $"[HouseholdView] RefreshAsync failed: {ex}");
        }
        // The message is cleared only on a clean refresh, so an error reported by RefreshAsync
        // stays on screen.
        if (vm.ErrorMessage is null)
            vm.CurrentMessage = null;
        RebuildMergeLists(vm);
    }

    private void RebuildMergeLists(HouseholdViewModel vm)
    {
        // If the database cannot be opened, the merge section is hidden and emptied rather than
        // left showing members from an earlier load.
        var (db, _, _) = vm.OpenDatabaseForHouseholdOps();
        if (db is null)
        {
            MergeSubHeading.IsVisible = false;
            MergeKeeper.ItemsSource = Array.Empty<Member>();
            MergeLoser.ItemsSource = Array.Empty<Member>();
            MergeBox.IsVisible = false;
            return;
        }

        vm.RefreshMergePickers(db);
        // Each picker gets its own snapshot array of the same members. Later changes to
        // MembersAvailableForMerge do not reach the pickers until the lists are rebuilt.
        MergeKeeper.ItemsSource = vm.MembersAvailableForMerge.ToArray();
        MergeLoser.ItemsSource = vm.MembersAvailableForMerge.ToArray();
        MergeSubHeading.IsVisible = true;
        MergeBox.IsVisible = true;
    }

    // ── Invite code ─────────────────────────────────────────────────────────

    private void OnInviteLinkBoxKeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        // Only Ctrl+V is intercepted; other keys keep the read-only box's normal behaviour. The
        // handler is registered with Tunnel routing so it sees the key before the TextBox does.
        if (e.Key != global::Avalonia.Input.Key.V
            || (e.KeyModifiers & global::Avalonia.Input.KeyModifiers.Control) == 0)
            return;
        // Read the clipboard directly and apply whatever normalizes to a
        // valid invite. A non-invite fragment leaves the box untouched.
        _ = PasteAndCopyInviteAsync(e);
    }

    private async System.Threading.Tasks.Task PasteAndCopyInviteAsync(
        global::Avalonia.Input.KeyEventArgs e)
    {
        // Any clipboard or normalization failure is dropped here. This task is discarded by the
        // caller, so an exception would otherwise go unobserved.
        try
        {
            // Clipboard access goes through the hosting Window's TopLevel. When the view is not
            // inside a Window, the text stays null and the paste does nothing.
            var src = this.GetVisualRoot() is Window w
                ? TopLevel.GetTopLevel(w)?.Clipboard : null;
            string? text = src is null ? null : await src.TryGetTextAsync();
            if (!string.IsNullOrWhiteSpace(text)
                && InviteLinkBuilder.TryNormalize(
                    InviteLinkBuilder.ExtractCandidate(text), out var code))
            {
                // The box receives the normalized code, not the raw clipboard text, so a pasted
                // link and a bare code end up as the same value.
                InviteLinkBox.Text = code;
                await CopyInviteToClipboardAsync();
                e.Handled = true;
            }
        }
        catch { }
    }

    /// <summary>
    /// "Generate Household Join Invite": creates a new invite and shows its
    /// code and expiry.
    /// </summary>
    private async void OnGenerateInviteClicked(object? sender, RoutedEventArgs e)
    {
        var vm = (HouseholdViewModel?)DataContext;
        if (vm is null) return;

        var result = await vm.CreateInviteForHouseholdAsync();
        // A null result means no invite was created. The invite section keeps its current
        // visibility and text.
        if (result is null) return;

        InviteLinkHeading.IsVisible = true;
        InviteBox.IsVisible = true;
        InviteExpires.IsVisible = true;
        InviteLinkBox.Text = result.Value.Code;
        // The expiry is shown through the relative-time formatter and is not recomputed
        // afterwards, so it only changes when a new invite is generated.
        InviteExpires.Text = Loc.FormatTimeAgo(result.Value.ExpiresAt);
    }

    /// <summary>
    /// Manual copy: copy the current invite code to the clipboard, so a
    /// parent whose device can't scan can paste it and still pair.
    /// Generates one first if none exists yet. No-ops gracefully when the
    /// clipboard or the invite is missing.
    /// </summary>
    private async void OnCopyInviteCodeClicked(object? sender, RoutedEventArgs e)
    {
        var vm = (HouseholdViewModel?)DataContext;
        if (vm is null) return;

        // No invite on screen yet → generate one first, exactly like
        // tapping "Generate Household Join Invite" would.
        if (string.IsNullOrEmpty(InviteLinkBox.Text))
        {
            // The copy continues only if generation produced a code. A failed generation leaves
            // the clipboard unchanged.
            var result = await vm.CreateInviteForHouseholdAsync();
            if (result is null) return;

            InviteLinkHeading.IsVisible = true;
            InviteBox.IsVisible = true;
            InviteExpires.IsVisible = true;
            InviteLinkBox.Text = result.Value.Code;
            InviteExpires.Text = Loc.FormatTimeAgo(result.Value.ExpiresAt);
        }

        await CopyInviteToClipboardAsync();
    }

    /// <summary>
    /// Put the current invite code on the system clipboard (no-op if blank or no clipboard).
    /// </summary>
    private async System.Threading.Tasks.Task CopyInviteToClipboardAsync()
    {
        var code = InviteLinkBox.Text;
        if (string.IsNullOrEmpty(code)) return;
        // Copying needs a Window root. Without one, or with an empty code, nothing reaches the
        // clipboard.
        if (this.GetVisualRoot() is not Window window) return;
        var clipboard = TopLevel.GetTopLevel(window)?.Clipboard;
        if (clipboard is null) return;
        await clipboard.SetTextAsync(code);
    }

    /// <summary>Approve one pending device.</summary>
    private async void OnApproveClicked(object? sender, RoutedEventArgs e)
    {
        var vm = (HouseholdViewModel?)DataContext;
        // The button's CommandParameter must be the pending DevicePresence row. Any other
        // parameter, or no view model, ignores the click.
        if (vm is null || sender is not Button { CommandParameter: DevicePresence pending }) return;
        await vm.ApprovePendingDeviceAsync(pending);
    }

    /// <summary>Decline one pending device.</summary>
    private async void OnDeclineClicked(object? sender, RoutedEventArgs e)
    {
        var vm = (HouseholdViewModel?)DataContext;
        if (vm is null || sender is not Button { CommandParameter: DevicePresence pending }) return;
        await vm.DeclinePendingDeviceAsync(pending);
        // The decline just changed the household state — reload so the
        // page never reads stale.
        Reload();
    }

    private void OnMergeClicked(object? sender, RoutedEventArgs e)
    {
        var vm = (HouseholdViewModel?)DataContext;
        if (vm is null) return;
        // Both pickers need a Member selected. If either is empty, the merge is not attempted.
        if (MergeKeeper.SelectedItem is not Member keeper
            || MergeLoser.SelectedItem is not Member loser)
            return;

        vm.MergeProfiles(keeper, loser);

        // Rebuild the pickers so the page is current without requiring a
        // manual refresh.
        Reload();
        RebuildMergeLists(vm);
    }
}
