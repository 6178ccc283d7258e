using Microsoft.EntityFrameworkCore;
using Trail.Data;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// Reads that depend on the space a module is paired with, kept in one
/// place so that every view model opens and reads
/// the same handle.
/// </summary>
public static class SpaceReads
{
    /// Food — the space's own food when the module lives there, otherwise
    /// what this install has on its private side. Never the settings copy:
    /// that is not what you would cook or recognise tonight.
    public static async Task<StoredFood> FoodAsync(TrailDb home)
    {
        // The private space reads through the caller's handle, which stays open and belongs to the
        // caller; every other space gets a handle of its own.
        var workspace = AppServices.SpaceOf(Module.Food);
        if (workspace == AppServices.Private)
            return await Stores.FoodAsync(home);

        // This handle is owned here and disposed in the finally, even when the read throws.
        var food = workspace.OpenDb();
        try { return await Stores.FoodAsync(food); }
        finally { if (food is not null) await food.DisposeAsync(); }
    }

    /// Shopping's purchases attributed to meals —
    /// read from wherever Food is paired.
    public static async Task<IReadOnlyList<Stored<Trail.Engine.Money.Purchase>>>
        MealPurchasesAsync(TrailDb home)
    {
        var workspace = AppServices.SpaceOf(Module.Food);
        if (workspace == AppServices.Private)
            return await Stores.MealPurchasesAsync(home);

        // Purchases are read with both handles, the paired space's and the home's, so the home
        // handle must stay open for the whole call.
        var food = workspace.OpenDb();
        // The space handle is disposed here; the home handle belongs to the caller and is left
        // open.
        try { return await Stores.MealPurchasesAsync(food, home); }
        finally { if (food is not null) await food.DisposeAsync(); }
    }
}
