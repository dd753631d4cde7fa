using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveDex.Engine.Domain.BarcodeReader;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.LineItems;
using Xunit;

namespace MelveDex.Engine.Plugin.Verifone.Point.Tests
{
    public class LineItemAndBarcodeTests
    {
        /// <summary>
        /// Every item has the same figures, 2 × 2.50 = 5.00 with 0.40 tax, and LineItemID is "L"
        /// plus the id, so "2" becomes "L2", which the update request has to match.
        /// </summary>
        private static LineItem Item(string id, string description, params Offer[] offers) => new LineItem
        {
            ItemID = id, LineItemID = "L" + id, Description = description, Category = "Food",
            UnitPrice = 2.50m, Quantity = 2, Amount = 5.00m, Tax = 0.40m, Offers = offers.ToList()
        };

        /// <summary>
        /// The steps run in order: pair, start a session, build the service, then add the items.
        /// The caller owns the returned rig and disposes it. With no items, an add request with an
        /// empty list is still sent.
        /// </summary>
        private static async Task<(Rig, LineItemService)> InSession(params LineItem[] items)
        {
            var rig = await Rig.Paired();
            await rig.EFT.StartSessionAsync("INV7");
            var service = new LineItemService(rig.EA);
            await service.AddLineItems(new AddLineItemRequest { LineItems = items.ToList() });
            return (rig, service);
        }

        [Fact]
        public async Task Line_items_with_an_offer_are_added_and_shown_then_one_is_updated()
        {
            // The negative amount of -2.50 takes back the price of one of the two bagels.
            var offer = new Offer { OfferID = "O1", Description = "Two for one", UnitPrice = -2.50m, Quantity = 1, Amount = -2.50m };
            var (rig, service) = await InSession();
            using var _ = rig;

            var added = await service.AddLineItems(new AddLineItemRequest { LineItems = { Item("1", "Bagel", offer), Item("2", "Coffee") } });
            var shown = await service.ShowLineItemScreen();
            var updated = await service.UpdateLineItem(new UpdateLineItemRequest { ItemID = "2", LineItemID = "L2", Description = "Tea", Quantity = 1 });

            Assert.Equal(new[] { LineItemResult.ContinueWithNextFunction, LineItemResult.ContinueWithNextFunction, LineItemResult.ContinueWithNextFunction },
                new[] { added, shown, updated });
            // The offer is recorded as its own entry after its item, with OFFER_DESCRIPTION
            // instead of LINE_ITEM_DESCRIPTION, so the coalesce reads whichever one is present.
            // Coffee, now updated to Tea, stays the third entry.
            Assert.Equal(new[] { "Bagel", "Two for one", "Tea" },
                rig.Terminal.LineItems.Select(item => (string)item.Element("LINE_ITEM_DESCRIPTION") ?? (string)item.Element("OFFER_DESCRIPTION")));
            // Entry 1 is the offer, and it carries the ITEM_ID of the bagel it belongs to.
            Assert.Equal("1", rig.Terminal.LineItems[1].Attribute("ITEM_ID").Value);
        }

        [Fact]
        public async Task One_line_item_is_removed_then_all()
        {
            var (rig, service) = await InSession(Item("1", "Bagel"), Item("2", "Coffee"));
            using var _ = rig;

            await service.RemoveLineItem(new RemoveLineItemRequest { ItemID = "1" });
            // ToList takes a snapshot before RemoveAllLineItems empties the terminal's list.
            var left = rig.Terminal.LineItems.Select(item => item.Attribute("ITEM_ID").Value).ToList();
            await service.RemoveAllLineItems();

            Assert.Equal(new[] { "2" }, left);
            Assert.Empty(rig.Terminal.LineItems);
        }

        [Fact]
        public async Task An_unknown_item_or_no_session_is_refused()
        {
            var (rig, service) = await InSession(Item("1", "Bagel"));
            using var _ = rig;

            var unknown = await Assert.ThrowsAsync<LineItemsException>(() => service.RemoveLineItem(new RemoveLineItemRequest { ItemID = "9" }));
            // Once the session is finished, the screen call fails with an EFTException, not a
            // LineItemsException.
            await rig.EFT.FinishSessionAsync();
            var noSession = await Assert.ThrowsAsync<EFTException>(() => service.ShowLineItemScreen());

            Assert.Equal(LineItemsException.LineItemErrorCode.FieldDoesNotExist, unknown.ErrorCode);
            Assert.Equal(EFTException.EFTErrorCode.SessionNotActive, noSession.ErrorCode);
        }

        [Fact]
        public async Task The_barcode_reader_scans_and_a_continuous_scan_is_powered_off()
        {
            using var rig = await Rig.Paired();
            var reader = new BarcodeReader(rig.EA);
            var scanned = new TaskCompletionSource<string>();
            reader.BarcodeRead += (code, type) => scanned.TrySetResult(code);
            var received = new List<string>();
            // The list is locked on every add and every read because the handler and the polling
            // at the end may run on different threads.
            rig.Terminal.Received += request => { lock (received) received.Add(request); };
            // The code is queued before PowerOn so the terminal has a barcode to send back.
            rig.Terminal.Barcodes.Enqueue("4006381333931");

            Assert.True(await reader.IntitializeBarcodeReader());
            Assert.True(await reader.CheckScanner());
            reader.PowerOn();
            // TrySetResult ignores any later reads, and the wait fails after five seconds.
            Assert.Equal("4006381333931", await scanned.Task.WaitAsync(System.TimeSpan.FromSeconds(5)));
            reader.SetMode(ScanMode.CONTINUOUS_SCAN);
            reader.PowerOff();

            // The stop request can arrive after PowerOff returns, so the test polls for it for up
            // to 5000 ms.
            Assert.True(SpinWait.SpinUntil(() => { lock (received) return received.Any(request => request.Contains("BARCODEASYNC_STOP")); }, 5000));
        }

        [Fact]
        public async Task An_unpaired_barcode_reader_is_refused()
        {
            // The rig is built directly rather than through Paired, so PairDevice is never called.
            using var rig = new Rig();

            var error = await Assert.ThrowsAsync<EAException>(() => new BarcodeReader(rig.EA).IntitializeBarcodeReader());

            Assert.Equal(EAException.EAErrorCode.NEEDS_PAIRING, error.ErrorCode);
        }
    }
}
