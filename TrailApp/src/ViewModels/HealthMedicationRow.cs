/*
 * Lists one medication with the page's plan summary for it; opening the row asks the page to show
 * that medication.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TrailApp.ViewModels;

public partial class HealthMedicationRow : ObservableObject
{
    private HealthViewModel _page;

    public HealthMedicationRow(Trail.Engine.Health.Medication medication, HealthViewModel page)
    {
        _page = page;
        Medication = medication;
    }

    public Trail.Engine.Health.Medication Medication { get; }
    public string Name => Medication.Name;
    public string Detail => HealthViewModel.PlanText(Medication);
    [RelayCommand] private void Open() => _page.OpenMedication(Medication);
}
