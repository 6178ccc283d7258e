using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Data;
using Trail.Engine.Money;
using Trail.Engine.Plan;

namespace TrailApp.ViewModels;

public partial class MoneyViewModel
{
    // The sellers' names the last load found; the purchase dialog's first
    // box. It is read on demand rather than stored
    public IReadOnlyList<string> Sellers => _context.Names;

    // -------------------------------------------- Purchases out of a receipt

    // A receipt is one we copy, so it goes to the add form rather than the
    // edit: the copy is unrecorded until it is saved
    public bool OpenPurchaseFrom(Trail.Engine.Money.ReceiptDraft draft)
    {
        // False tells the caller nothing opened because the screen may not write.
        if (!CanEdit) return false;
        PurchaseSheet.OpenFromReceipt(_context, draft, null);
        return true;
    }

    /// <summary>
    /// Same rule as above: read-only gives false and opens nothing.
    /// </summary>
    public bool OpenBill(SettlingBill bill)
    {
        if (!CanEdit) return false;
        Bill.OpenEdit(_context, bill.Stored);
        return true;
    }

    // A spend named elsewhere opens its own form; a meal order opens in
    // shopping, whether the screen may edit or not
    public void Open(SpendKind kind, string path, bool markPaid)
    {
        // This check comes before CanEdit, so a read-only screen still hands meal orders to
        // shopping.
        if (kind == SpendKind.Purchase && _mealPurchases.Any(p => p.Path == path))
        {
            OpenMealOrder?.Invoke(path);
            return;
        }

        if (!CanEdit) return;

        switch (kind)
        {
            case SpendKind.Bill:
                // A path that is not in the last load opens nothing, silently.
                if (_bills.FirstOrDefault(b => b.Path == path) is { } bill)
                {
                    if (markPaid) Paid.Open(_context, bill);
                    else Bill.OpenEdit(_context, bill);
                }
                break;

            case SpendKind.Purchase:
                if (_purchases.FirstOrDefault(p => p.Path == path) is { } purchase)
                    PurchaseSheet.OpenEdit(_context, purchase);
                break;

            case SpendKind.Recurring:
                if (_recurring.FirstOrDefault(r => r.Path == path) is { } cost)
                    Recurring.OpenEdit(_context, cost);
                break;
        }
    }
}
