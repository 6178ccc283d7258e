using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Data;
using Trail.Engine.Money;
using Trail.Engine.Ledger;

namespace TrailApp.ViewModels;

public partial class MoneyViewModel
{
    [RelayCommand]
    private Task OpenDocumentAsync(DocumentItem item) => DocumentItem.OpenAsync(item);

    [RelayCommand]
    void NewBill()
    {
        // Dated today when the period holds today, else at the period's end.
        if (CanEdit) Bill.OpenNew(_context, InPeriod(AppServices.Today) ? AppServices.Today : _to);
    }

    [RelayCommand]
    void EditBill(BillRow row)
    {
        if (CanEdit && row is not null) Bill.OpenEdit(_context, row.Stored);
    }

    // ------------------------------------------------------ A bill paid

    [RelayCommand]
    void MarkPaid(BillRow row)
    {
        if (CanEdit && row is not null) Paid.Open(_context, row.Stored);
    }

    // The bills that find their way in are worked through here, in a dialog
    // of their own
    [RelayCommand]
    void OpenPending()
    {
        // The pending dialog gets the home currency, not the whole context.
        if (CanEdit) Pending.Open(_context.Home);
    }

    // Marks a bill whose payment the owner has entered at his bank, or
    // takes the mark off; the bill stays unpaid until it is marked paid.
    [RelayCommand]
    async Task ToggleEnteredAsync(BillRow? row)
    {
        // Only a row that allows the mark can toggle it. Read-only, a null row or a disallowed row
        // change nothing.
        if (!CanEdit || row is null || !row.CanMarkEntered) return;
        await using (var db = AppServices.OpenDb())
        {
            var writer = AppServices.WriterFor(db);
            // With no writer, nothing is written and _changed is not called.
            if (writer is null) return;

            // Bill.paymentEntered is how the app marks that the payment has
            // been entered. Toggling sets it to today (the app's date) or
            // removes it — the bill is not paid.
            await writer.EditAsync(
                "bill", row.Stored.Uid,
                new Dictionary<string, System.Text.Json.JsonElement>
                {
                    ["paymentEntered"] = Writes.Json(row.IsEntered ? null : AppServices.Today),
                },
                default);
        }

        // Called only after the database is disposed, so the write is finished before anything
        // reloads.
        await _changed();
    }

    // ---------------------------- Recurring costs

    [RelayCommand]
    void NewRecurring()
    {
        // Unlike a bill or a purchase, a new cost falls back to the period's start, not its end.
        if (CanEdit) Recurring.OpenNew(_context, InPeriod(AppServices.Today) ? AppServices.Today : _from);
    }

    [RelayCommand]
    void EditRecurring(RecurringRow row)
    {
        if (CanEdit && row is not null) Recurring.OpenEdit(_context, row.Stored);
    }

    /// <summary>
    /// Opens a new bill for the cost's next occurrence, seeded from the cost
    /// and left unsaved until the owner saves it; nothing when there is no
    /// occurrence left to bill.
    /// </summary>
    [RelayCommand]
    void BillFromRecurring(RecurringRow row)
    {
        if (!CanEdit) return;
        // The null-conditional covers both a missing row and a cost with nothing left to bill.
        if (row?.Next is null) return;
        Bill.OpenFromRecurring(_context, row.Stored.Record, row.Next);
    }

    // ------------------- Purchases

    [RelayCommand]
    void NewPurchase()
    {
        // Dated today when the viewed period holds it, else at the period's end
        if (CanEdit) PurchaseSheet.OpenNew(_context, InPeriod(AppServices.Today) ? AppServices.Today : _to);
    }

    [RelayCommand]
    void EditPurchase(PurchaseRow row)
    {
        // The meal-order check comes before CanEdit, as in Open.
        if (row?.IsMealOrder == true) { OpenMealOrder?.Invoke(row.Stored.Path); return; }
        if (CanEdit && row is not null) PurchaseSheet.OpenEdit(_context, row.Stored);
    }

    // ----------------------------------------------------------- Products

    [ObservableProperty] public partial string ReceiptMessage { get; set; } = "";

    [ObservableProperty] public partial string TickedMessage { get; set; } = "";

    [RelayCommand]
    async Task ImportReceiptAsync()
    {
        if (!CanEdit || AppServices.Picker is not { } picker) return;

        var file = await picker.PickFileAsync(Loc.T("receipt.pick"), "*.pdf");
        if (file is null) return;

        // The messages are cleared only once a file is picked, so cancelling the picker leaves the
        // last message in place.
        ReceiptMessage = "";
        TickedMessage = "";

        ReceiptDraft? draft;
        try
        {
            // The PDF is read once, and its reading runs off the screen's thread
            byte[] bytes = await File.ReadAllBytesAsync(file);
            draft = await Task.Run(() => ReceiptReader.Read(ReceiptReader.Lines(bytes)));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Problems.Log(e);
            ReceiptMessage = Loc.T("receipt.unreadable");
            return;
        }

        // A null draft means the file was read but not understood as a receipt.
        if (draft is null)
        {
            ReceiptMessage = Loc.T("receipt.unknown");
            return;
        }

        // The file is copied in beside the purchases rather than named where
        // the owner keeps it; if that copy fails, the form opens without the
        // file and the failure is logged
        string? stored = null;
        try
        {
            // The folder follows the receipt's own date, or today when the receipt has none.
            stored = AppServices.AddAttachment(file,
                Attachments.DocumentFolder("purchase", draft.Date ?? AppServices.Today));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Problems.Log(e);
        }

        // A null path opens the form without the file.
        PurchaseSheet.OpenFromReceipt(_context, draft, stored);
    }

    // ------------------------------------------------ Re-measure every line

    /// <summary>How many purchase lines the product book would reweigh; empty when none.</summary>
    [ObservableProperty] public partial string ReweighText { get; set; } = "";

    [ObservableProperty] public partial string ReweighMessage { get; set; } = "";

    /// <summary>
    /// This counts lines, not purchases; a purchase with three lines to reweigh adds 3.
    /// </summary>
    private int Unweighed() => _purchases
        .Sum(p => p.Record.Items.Count(i => Products.Reweighed(i) is not null));

    [RelayCommand]
    async Task ReweighAsync()
    {
        if (!CanEdit) return;
        int count = 0;
        await using (var db = AppServices.OpenDb())
        {
            var writer = AppServices.WriterFor(db);
            if (writer is null) return;

            // Each purchase is its own edit. If one throws, the earlier ones stay written and
            // neither _changed nor the message runs.
            foreach (var purchase in _purchases
                .Where(p => p.Record.Items.Any(i => Products.Reweighed(i) is not null)))
            {
                // Lines with no new weighing are kept as they are, in their place.
                var items = purchase.Record.Items
                    .Select(i => Products.Reweighed(i) ?? i).ToList();
                count += purchase.Record.Items.Count(i => Products.Reweighed(i) is not null);
                await writer.EditAsync(
                    "purchase",
                    purchase.Uid,
                    new Dictionary<string, System.Text.Json.JsonElement>
                    {
                        ["items"] = PurchaseSheetViewModel.ItemsJson(items),
                    },
                    default);
            }
        }

        await _changed();
        // The message is set after the reload callback and counts lines, matching ReweighText.
        ReweighMessage = Loc.T("product.reweighed", count.ToString(Loc.Culture));
    }

    [RelayCommand]
    void NewProduct()
    {
        // Bought() is worked out when the dialog opens, from the purchases of the last load.
        if (CanEdit) ProductSheet.Open(null, _products, _context, Bought());
    }

    [RelayCommand]
    void EditProduct(ProductRow row)
    {
        if (CanEdit && row is not null) ProductSheet.Open(row.Product, _products, _context, Bought());
    }
}
