// The start: does the host engine's part for one sale on the terminal (or its stand-in on 127.0.0.1).
//   dotnet run --project example -- AMOUNT [ENTRY_CODE]
using System;
using System.Globalization;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.LineItems;
using MelveDex.Engine.Plugin.Verifone.Point;

var amount = decimal.Parse(args[0], CultureInfo.InvariantCulture);
var eaManagement = new EAManagement(new SettingsService());

// EFT is internal to the plug-in: the engine creates it through its type in the plug-in's assembly.
var eft = Activator.CreateInstance(typeof(EAManagement).Assembly.GetType("MelveDex.Engine.Plugin.Verifone.Point.EFT"), eaManagement);
var payments = (IEFT)eft;
var sessions = (IPED)eft;
var lineItems = new LineItemService(eaManagement);
payments.ProgressUpdate += message => Console.WriteLine("... " + message);

try
{
    if (args.Length > 1)
        await eaManagement.PairDevice(args[1]);
    Console.WriteLine("Session: " + await sessions.StartSessionAsync(DateTime.Now.ToString("HHmmss")));
    try
    {
        var item = new LineItem { ItemID = "1", LineItemID = "1", Description = "Sale item", Quantity = 1, UnitPrice = amount, Amount = amount };
        Console.WriteLine("Line item: " + await lineItems.AddLineItems(new AddLineItemRequest { LineItems = { item } }));
        Console.WriteLine("Shown: " + await lineItems.ShowLineItemScreen());
        var response = await payments.PurchaseAsync(new PurchaseRequest
        {
            TransactionId = "SALE1",
            AmountBreakdown = new AmountBreakdown { TotalAmount = amount, CurrencyCode = "USD" }
        });
        Console.WriteLine($"Purchase: {response.AuthorizationStatus}, {response.ResultCode}, {response.EftMessage}");
        Console.WriteLine($"Amount {response.AmountBreakdown.TotalAmount}, CTROUTD {response.EFTTransactionId}, invoice {response.TransactionId}");
        foreach (var line in response.CustomerReceipt?.Lines ?? [])
            Console.WriteLine("  " + line.Line);
    }
    finally
    {
        Console.WriteLine("Finish: " + await sessions.FinishSessionAsync());
    }
}
catch (EngineException e)
{
    Console.WriteLine("Error: " + e.Message);
}
