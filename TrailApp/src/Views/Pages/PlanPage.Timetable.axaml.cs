/*
 * Connects a PlanViewModel to the plan page. When the page is attached it loads the model and
 * subscribes to the shared licensing events, and it unsubscribes when detached. Changes to the
 * model's scope, current plan, periods and saving flags update three things: the pro hint, the
 * attachments strip and the global save status. The strip is rebuilt from the current plan's
 * attachment root, and it is emptied when there is no plan, no plan list, no root, or when the
 * license blocks it. Attachment items can be dragged out as files or copied into a per-week
 * folder, and the remaining helpers build item templates in code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TrailApp.Services;
using TrailApp.ViewModels;
using Trail.Data;

namespace TrailApp.Views.Pages;

/// <summary>Scope f&#252;r den Stundenplan-Bereich — Tabs plus Leiste
/// zum Anlegen.</summary>
public enum PlanScope
{
    Timetable,
    Periods,
    Notes,
    /// <summary>
    /// Mixed has no tab index, because OnScopeTabIndexChanged maps only indices 0 to 2, so this
    /// value reaches the model only through the data-context mapping.
    /// </summary>
    Mixed
}

public partial class PlanPage : UserControl
{
    public PlanPage()
    {
        InitializeComponent();
        // Each subscription made here is paired with a removal in Detached, so repeated attach and
        // detach cycles do not stack handlers on the shared licensing service.
        Attached += (_, _) =>
        {
            if (DataContext is PlanViewModel vm) vm.Load();
            LicensingService.Shared.LicenseChanged += OnLicenseChanged;
            LicensingService.Shared.StatusChanged += OnLicenseChanged;
            LicensingService.Shared.TrialExpired += OnLicenseChanged;
            // Runs once right after subscribing, so the hint and strip match the license state at
            // attach time even if no licensing event fires later.
            UpdateProGuard();
            RebuildAttachmentsStrip();
        };
        Detached += (_, _) =>
        {
            LicensingService.Shared.LicenseChanged -= OnLicenseChanged;
            LicensingService.Shared.StatusChanged -= OnLicenseChanged;
            LicensingService.Shared.TrialExpired -= OnLicenseChanged;
        };
    }

    /// <summary>
    /// The chained constructor runs first, so the attach handlers exist before this assignment
    /// triggers OnDataContextChanged.
    /// </summary>
    public PlanPage(PlanViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is PlanViewModel vm)
        {
            // The scope is pushed into the model before the PropertyChanged handler is added, so
            // this first assignment does not go through NotifyScopeChanged.
            switch (Scope)
            {
                case PlanScope.Timetable: vm.Scope = PlanDataScope.Timetable; break;
                case PlanScope.Periods: vm.Scope = PlanDataScope.Periods; break;
                case PlanScope.Notes: vm.Scope = PlanDataScope.Notes; break;
                case PlanScope.Mixed: vm.Scope = PlanDataScope.Mixed; break;
            }
            vm.PropertyChanged += (_, args) =>
            {
                // For scope changes, the handler passes the page's current DataContext rather than
                // the captured model.
                if (args.PropertyName == nameof(vm.Scope) && DataContext is PlanViewModel plan)
                {
                    NotifyScopeChanged(plan);
                }
                else if (args.PropertyName == nameof(vm.CurrentPlan)
                    || args.PropertyName == nameof(vm.Periods))
                {
                    UpdateProGuard();
                    RebuildAttachmentsStrip();
                }
                else if (args.PropertyName == nameof(vm.IsSaving)
                    || args.PropertyName == nameof(vm.IsDirty))
                {
                    UpdateSaveStatus(vm);
                }
            };
            // An initial sync is needed because the handler above only reacts to later changes.
            UpdateProGuard();
            RebuildAttachmentsStrip();
            UpdateSaveStatus(vm);
        }
    }
    /// <summary>
    /// Maps the two flags to three states; for example, IsSaving false with IsDirty true reports an
    /// unsaved but idle state.
    /// </summary>
    private static void UpdateSaveStatus(PlanViewModel vm)
    {
        // "Saving" gewinnt vor "Unsaved", weil ein laufender Save den
        // Dirty-Status gleich räumt.
        if (vm.IsSaving) GlobalStatus.Shared.SetSaving(isSaving: true);
        else if (vm.IsDirty) GlobalStatus.Shared.SetSaving(isSaving: false, isDirty: true);
        else GlobalStatus.Shared.SetSaving(isSaving: false, isDirty: false);
    }

    private void OnLicenseChanged(object? sender, EventArgs e)
    {
        // Post queues the work on the UI thread whatever thread raised the license event, because
        // both calls touch controls.
        Dispatcher.UIThread.Post(() =>
        {
            UpdateProGuard();
            // Ein späterer Tier-Wechsel muss den Anhang-Strip neu bauen.
            RebuildAttachmentsStrip();
        });
    }

    /// <summary>
    /// The guards are checked in order: the strip exists, a current plan exists, a plan list
    /// exists, the license does not block, and a root path exists. Each failed guard clears
    /// ItemsSource so stale items from an earlier plan or tier do not linger.
    /// </summary>
    private void RebuildAttachmentsStrip()
    {
        if (PlanAttachmentsStrip == null) return;
        var vm = DataContext as PlanViewModel;
        if (vm?.CurrentPlan is not { } plan)
        {
            PlanAttachmentsStrip.ItemsSource = null;
            return;
        }
        var plans = vm.GetAllPlans();
        if (plans == null)
        {
            PlanAttachmentsStrip.ItemsSource = null;
            return;
        }
        // Pro-Ablauf blendet den Anhang-Bereich komplett aus.
        var licensing = LicensingService.Shared;
        // Blocked when the trial is expired, or when an activation license once existed but is no
        // longer pro. For example, HadActivationLicense true with IsPro false blocks the strip,
        // while a never-activated, unexpired user is not blocked.
        bool proBlock = licensing.IsTestPhaseExpired
            || (licensing.HadActivationLicense && !licensing.IsPro);
        if (proBlock)
        {
            PlanAttachmentsStrip.ItemsSource = null;
            return;
        }
        var root = plan.AttachmentsRootPath(plans);
        if (root == null)
        {
            PlanAttachmentsStrip.ItemsSource = null;
            return;
        }
        // Builds one item per eligible planning category, and every item shares the same root and
        // plan id.
        var items = PlanAttachmentCategory.EligiblePlanning
            .Select(c => new PlanAttachmentItem(c, root, plan.Id))
            .ToList();
        PlanAttachmentsStrip.ItemsSource = items;
    }

    /// <summary>MainWindow ruft das nach einem Vollbackup-Restore auf,
    /// damit der Anhang-Strip neu aufgebaut wird — die Liste ist nicht
    /// reaktiv, also muss der Aufrufer explizit triggern.</summary>
    public void RefreshAppendix()
    {
        RebuildAttachmentsStrip();
    }

    /// <summary>
    /// A drag starts only on a left press over a control whose data context is an attachment item
    /// whose file still exists on disk.
    /// </summary>
    private void OnAttachmentDragStarted(
        object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (sender is not Control ctrl) return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        if (ctrl.DataContext is not PlanAttachmentItem item) return;
        if (!System.IO.File.Exists(item.FullPath))
        {
            // The message is only set when a shared model exists.
            PlanViewModel.Shared?.StatusMessage =
                "Anhang nicht gefunden (wurde er verschoben oder gelöscht?)";
            return;
        }
        var files = new System.Collections.Generic.List<string> { item.FullPath };
        // The drag task is discarded, so the handler returns without waiting for the drop.
        _ = DragBridge.StartDragAsync(this, files);
    }

    /// <summary>
    /// Recomputes the source path from the current plan's root and the item's file name. The
    /// destination is the home path, then Plan, then a folder named from the plan's year and week,
    /// then the item's category.
    /// </summary>
    private void OnAttachmentCopyClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        if (mi.DataContext is not PlanAttachmentItem item) return;
        var vm = DataContext as PlanViewModel;
        var plans = vm?.GetAllPlans();
        var plan = vm?.CurrentPlan;
        if (plans == null || plan == null) return;
        var root = plan.AttachmentsRootPath(plans);
        if (root == null) return;
        var source = System.IO.Path.Combine(root, item.FileName);
        if (!System.IO.File.Exists(source))
        {
            PlanViewModel.Shared!.StatusMessage = "Anhang nicht gefunden";
            return;
        }
        var categoryFolder = System.IO.Path.Combine(
            Trail.Engine.FilePermissions.HomeCaptoolkitPath,
            "Plan",
            $"Plan_{plan.Year}_KW{plan.Kw}",
            item.Category);
        var destination = System.IO.Path.Combine(categoryFolder, item.FileName);
        // An existing destination is reported and left untouched. If a file appears between this
        // check and the copy, Copy with overwrite false throws, and the catch below reports it.
        if (System.IO.File.Exists(destination))
        {
            PlanViewModel.Shared!.StatusMessage =
                $"{item.FileName} liegt bereits in {item.Category}/";
            return;
        }
        try
        {
            // Recording the folder happens inside the same try as the copy, so if recording
            // throws, no copy is attempted and the error text reaches the status message.
            Trail.Engine.DirectoryTrail.RecordDirectory(
                categoryFolder,
                Trail.Engine.DirectoryTrail.PlanAttachmentInput());
            System.IO.File.Copy(source, destination, overwrite: false);
        }
        catch (Exception ex)
        {
            PlanViewModel.Shared!.StatusMessage =
                $"Anhang nicht kopiert: {ex.Message}";
        }
    }
    private void OnScopeTabIndexChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not PlanViewModel vm) return;
        // Indices outside 0 to 2, such as -1 while nothing is selected, leave the scope unchanged.
        if (vm.ScopeTabIndex < 0 || vm.ScopeTabIndex > 2) return;
        vm.Scope = vm.ScopeTabIndex == 0 ? PlanDataScope.Timetable
            : vm.ScopeTabIndex == 1 ? PlanDataScope.Periods
            : PlanDataScope.Notes;
        // Called directly so the hint is refreshed even if assigning Scope raises no change
        // notification.
        UpdateProGuard();
    }

    /// <summary>Zentrale Bereichswechsel-Routine. Nach einem
    /// Pro-Ablauf ohne geladenen Plan zeigt der Notizen-Bereich
    /// statt des Editors einen Hinweis.</summary>
    private void NotifyScopeChanged(PlanViewModel vm)
    {
        UpdateProGuard();
        var scope = vm.Scope;
        var licensing = LicensingService.Shared;
        // Uses the same blocking formula as the attachments strip.
        bool proBlock = licensing.IsTestPhaseExpired
            || (licensing.HadActivationLicense && !licensing.IsPro);
        // The hint replaces the notes grid only when all three conditions hold: the license is
        // blocked, the Notes scope is active and no plan is loaded.
        if (proBlock && scope == PlanDataScope.Notes && vm.CurrentPlan == null)
        {
            notesNoPlanHint.IsVisible = true;
            notesPlanGrid.IsVisible = false;
        }
        // Raised on every call, after the hint logic, carrying the model's scope.
        ScopeChanged?.Invoke(this, new PlanScopeChangedEventArgs(scope));
    }

    /// <summary>Zeigt den Pro-Hinweis, wenn der Nutzer ohne Vollversion
    /// Stunden-/Tagespläne öffnet. Leere Plan-Liste bleibt im normalen
    /// "Noch keinen Plan angelegt"-Zustand (Free-Nutzer hat 0 Einträge).</summary>
    private void UpdateProGuard()
    {
        if (DataContext is not PlanViewModel vm) return;
        var licensing = LicensingService.Shared;
        // Pro users, and users with the student calendar view enabled, never see the hint,
        // whatever plans exist.
        if (licensing.IsPro || licensing.StudentCalendarViewEnabled)
        {
            proGuardHint.IsVisible = false;
            return;
        }
        // Shows the hint only when at least one non-archived timetable or day plan exists. Plans
        // that are all archived, or only of other kinds, keep it hidden.
        bool hasPro = vm.Periods.Any(p => (p.Kind == PlanKind.Timetable
            || p.Kind == PlanKind.DayPlan) && !p.IsArchived);
        proGuardHint.IsVisible = hasPro;
    }

    /// <summary>ViewModel-Pfad für das Anlegen von Plänen per Leiste.</summary>
    public void CreateTimetableFromBar()
    {
        if (DataContext is not PlanViewModel vm) return;
        // Executes the command with a null parameter and does not check CanExecute first.
        vm.CreateTimetableCommand.Execute(null);
    }

    public void CreateDayPlanFromBar()
    {
        if (DataContext is not PlanViewModel vm) return;
        vm.CreateDayPlanCommand.Execute(null);
    }

    /// <summary>Gleiche Leiste — am wirksamsten auf dem Perioden-/Wochenplan-
    /// Tab, geht genauso auf den anderen Tabs.</summary>
    public void CreateWeekPlanFromBar()
    {
        if (DataContext is not PlanViewModel vm) return;
        vm.CreateWeekPlanCommand.Execute(null);
    }

    /// <summary>Vorlage: Kalenderpunkt in Kalenderfarbe plus Name.</summary>
    private Control BuildCalendarEntry()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var dot = new Ellipse();
        // The size is applied only when the resource resolves to a double; otherwise the ellipse
        // keeps its default size.
        if (this.FindResource("CalendarDot") is double size)
        {
            dot.Width = size;
            dot.Height = size;
        }
        // The fill follows CalendarColor through the converter, so recolouring an entry updates
        // its dot.
        dot.Bind(Shape.FillProperty, new Binding("CalendarColor") { Converter = CalendarBrush.Instance });
        dot.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(dot);
        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(name);
        return panel;
    }

    /// <summary>Vorlage: einzelner gebundener Text.</summary>
    private static Control BuildBoundText(string path)
    {
        // The binding path resolves against the DataContext of whichever item this template
        // renders.
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static Control BuildLabelText() => BuildBoundText("Label");

    private static Control BuildTitleText() => BuildBoundText("Title");

    private static Control BuildDescriptionText() => BuildBoundText("Description");

    private static Control BuildSummaryText() => BuildBoundText("Summary");

    /// <summary>Vorlage: Zeile mit Zeitangabe links, Titel und Details rechts.</summary>
    private static Control BuildAgendaRow()
    {
        // The first column is a fixed 96 units wide for the time, the details take the rest, and
        // the bottom margin of 8 spaces consecutive rows apart.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("96,*"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var time = new TextBlock();
        time.Classes.Add("caption");
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        // The foreground follows the AccentBrush resource through an observable, so it updates
        // when that resource changes.
        time.Bind(TextBlock.ForegroundProperty, time.GetResourceObservable("AccentBrush"));
        grid.Children.Add(time);

        var details = new StackPanel();
        // Only the details need an explicit column; the time text stays in column 0 by default.
        Grid.SetColumn(details, 1);
        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.TextWrapping = TextWrapping.Wrap;
        details.Children.Add(title);
        var subtitle = new TextBlock();
        subtitle.Classes.Add("muted");
        subtitle.Classes.Add("small");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        details.Children.Add(subtitle);
        grid.Children.Add(details);
        return grid;
    }
}

/// <summary>Ereignis-Daten für den Bereichswechsel.</summary>
public sealed class PlanScopeChangedEventArgs : EventArgs
{
    public PlanDataScope Scope { get; }
    /// <summary>
    /// Scope is set once here and has no setter, so handlers all read the same value.
    /// </summary>
    public PlanScopeChangedEventArgs(PlanDataScope scope) => Scope = scope;
}
