/*
 * Drives purchase, refund, void, cancel, last-transaction lookup, signature capture, batch and
 * request validation through a paired rig. InSession pairs the rig and opens a session under
 * invoice INV42, and Purchase builds USD purchase requests. AnswerAlways starts a loopback stub
 * that gives the same plain reply to every length-prefixed frame. A test reaches that stub by
 * setting Port to the port it returns. EFT transaction ids are handed out in order within one rig,
 * so the first transaction gets "1" and the next gets "2". Several assertions depend on that
 * order.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using Xunit;

namespace MelveDex.Engine.Plugin.Verifone.Point.Tests
{
    public class EftTests
    {
        /// <summary>
        /// Pairs with the default encryption and opens a session for invoice INV42. The caller owns
        /// the returned rig and must dispose it.
        /// </summary>
        private static async Task<Rig> InSession()
        {
            var rig = await Rig.Paired();
            await rig.EFT.StartSessionAsync("INV42");
            return rig;
        }

        /// <summary>
        /// Tip and cashback default to 0, the transaction id is always T1 and the currency is
        /// always USD.
        /// </summary>
        private static PurchaseRequest Purchase(decimal total, decimal tip = 0, decimal cashback = 0) => new PurchaseRequest
        {
            TransactionId = "T1",
            AmountBreakdown = new AmountBreakdown { TotalAmount = total, TipAmount = tip, CashbackAmount = cashback, CurrencyCode = "USD" }
        };

        [Fact]
        public async Task A_purchase_with_tip_and_cashback_is_authorized_with_its_receipts()
        {
            using var rig = await InSession();

            // A total of 30.00 that includes a tip of 2.50 and cashback of 5.00.
            var response = await rig.EFT.PurchaseAsync(Purchase(30.00m, 2.50m, 5.00m));

            Assert.Equal(AuthorizationStatus.Authorized, response.AuthorizationStatus);
            Assert.Equal(ResultCode.Succeeded, response.ResultCode);
            Assert.Equal(TransactionType.Purchase, response.TransactionType);
            Assert.Equal((30.00m, 2.50m, 5.00m, "USD"), (response.AmountBreakdown.TotalAmount, response.AmountBreakdown.TipAmount,
                response.AmountBreakdown.CashbackAmount, response.AmountBreakdown.CurrencyCode));
            // TransactionId comes back as the session's invoice INV42, not as the request's T1.
            Assert.Equal(("1", "INV42", TenderType.CreditCard), (response.EFTTransactionId, response.TransactionId, response.TenderType));
            Assert.Equal("MERCHANT COPY", response.MerchantReceipt.Lines[0].Line);
            Assert.Equal("CUSTOMER COPY", response.CustomerReceipt.Lines[0].Line);
            Assert.True(response.CustomerReceipt.Mandatory);
            // Tag 9F02 holds the total in minor units, zero-padded to 12 digits: 30.00 becomes
            // 3000, which becomes 000000003000.
            Assert.Contains(response.CustomerReceipt.AdditionalData, tag => tag.Id == "EMV_TAG_9F02" && tag.Value == "000000003000");
            Assert.Contains(response.CustomerReceipt.AdditionalData, tag => tag.Id == "EMV_TAG_AUTH_CODE");
        }

        [Fact]
        public async Task A_purchase_is_refunded()
        {
            using var rig = await InSession();
            var purchase = await rig.EFT.PurchaseAsync(Purchase(12.50m));

            var refund = await rig.EFT.RefundAsync(new RefundRequest
            {
                TransactionId = "T2",
                EFTTransactionId = purchase.EFTTransactionId,
                TenderType = TenderType.CreditCard,
                AmountBreakdown = new AmountBreakdown { TotalAmount = 12.50m }
            });

            // The refund gets EFT id "2", the next one after the purchase's "1".
            Assert.Equal((AuthorizationStatus.Authorized, TransactionType.Refund, "2"), (refund.AuthorizationStatus, refund.TransactionType, refund.EFTTransactionId));
            Assert.Equal(12.50m, refund.AmountBreakdown.TotalAmount);
        }

        [Fact]
        public async Task A_refund_and_a_void_answered_without_a_result_code_fail_with_the_device_text()
        {
            // Pairs without encryption and then points Port at the stub, so the following requests
            // go to the stub and get its plain reply.
            using var rig = await Rig.Paired(useEncryption: false);
            // The reply carries RESPONSE_TEXT but no RESULT_CODE.
            rig.Settings.SetValue(SettingType.Port, AnswerAlways("<RESPONSE><RESPONSE_TEXT>Host unreachable</RESPONSE_TEXT></RESPONSE>"));

            var refund = await rig.EFT.RefundAsync(new RefundRequest { TransactionId = "T2", AmountBreakdown = new AmountBreakdown { TotalAmount = 1.00m } });
            var voided = await rig.EFT.VoidAsync(new VoidRequest { TransactionId = "T3", EFTTransactionId = "1", TenderType = TenderType.CreditCard });

            // With no result code, both the refund and the void become FatalError, and the device
            // text is passed on as EftMessage.
            foreach (var response in new[] { refund, voided })
                Assert.Equal((AuthorizationStatus.FatalError, "Host unreachable"), (response.AuthorizationStatus, response.EftMessage));
        }

        /// <summary>A terminal on 127.0.0.1 that gives every request on its one connection the same plain reply.</summary>
        private static int AnswerAlways(string reply)
        {
            // Port 0 lets the operating system choose a free port, which is returned at the end.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                // Only one connection is served; the listener stops right after accepting it.
                using var client = listener.AcceptTcpClient();
                listener.Stop();
                var stream = client.GetStream();
                // The same 4-byte buffer holds the incoming length and then the outgoing length.
                var length = new byte[4];
                var answer = Encoding.UTF8.GetBytes(reply);
                while (true)
                {
                    // Each frame is a 4-byte big-endian length followed by that many payload
                    // bytes. The request payload is read and thrown away. The loop ends only when
                    // a read or write throws, such as at the end of the stream.
                    stream.ReadExactly(length);
                    stream.ReadExactly(new byte[BinaryPrimitives.ReadInt32BigEndian(length)]);
                    // For the 68-byte Host unreachable reply above, the prefix is 00 00 00 44.
                    BinaryPrimitives.WriteInt32BigEndian(length, answer.Length);
                    stream.Write(length);
                    stream.Write(answer);
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public async Task A_purchase_is_voided_and_an_unknown_one_is_not()
        {
            using var rig = await InSession();
            var purchase = await rig.EFT.PurchaseAsync(Purchase(8.00m));
            // Builds a void that differs only in the EFT transaction id it targets.
            VoidRequest Void(string eftTransactionId) =>
                new VoidRequest { TransactionId = "T1", EFTTransactionId = eftTransactionId, TenderType = TenderType.CreditCard };

            var voided = await rig.EFT.VoidAsync(Void(purchase.EFTTransactionId));
            // Id 99 was never issued in this rig.
            var unknown = await rig.EFT.VoidAsync(Void("99"));

            Assert.Equal((AuthorizationStatus.Authorized, TransactionType.Void, "1"), (voided.AuthorizationStatus, voided.TransactionType, voided.EFTTransactionId));
            // The void reports the original 8.00 even though the void request carried no amount.
            Assert.Equal(8.00m, voided.AmountBreakdown.TotalAmount);
            Assert.Equal((AuthorizationStatus.FatalError, ResultCode.Failed), (unknown.AuthorizationStatus, unknown.ResultCode));
        }

        [Fact]
        public async Task A_cancel_from_the_secondary_port_stops_a_purchase_waiting_for_the_card()
        {
            using var rig = await InSession();
            var updates = new List<string>();
            rig.EFT.ProgressUpdate += updates.Add;
            // Keeps the terminal waiting for a card for 8 seconds, long enough for the cancel to
            // arrive first.
            rig.Terminal.CardWait = TimeSpan.FromSeconds(8);

            // Not awaited, so the purchase stays pending while the test cancels it.
            var purchase = rig.EFT.PurchaseAsync(Purchase(5.00m));
            // Waits up to 5000 ms for the terminal to report that it is waiting for a card before
            // cancelling.
            Assert.True(SpinWait.SpinUntil(() => rig.Terminal.WaitingForCard, 5000));
            await rig.EFT.CancelAsync();
            var response = await purchase;
            // Once the purchase has ended, a second cancel finds nothing to cancel and publishes
            // that as the last progress update.
            await rig.EFT.CancelAsync();

            // The message begins with the device's code in parentheses.
            Assert.StartsWith("(59001)", response.EftMessage);
            Assert.Equal(AuthorizationStatus.ManagementPortalResponse, response.AuthorizationStatus);
            Assert.Contains("Cancelled", updates);
            Assert.Equal("No transaction to cancel", updates.Last());
        }

        [Fact]
        public async Task The_last_transaction_is_read_back_with_its_type_and_raw()
        {
            using var rig = await InSession();
            await rig.EFT.PurchaseAsync(Purchase(3.00m));
            await rig.EFT.RefundAsync(new RefundRequest { TransactionId = "T2", AmountBreakdown = new AmountBreakdown { TotalAmount = 1.00m } });

            // With no id given, this returns the last transaction, which is the refund with EFT id
            // "2".
            var last = await rig.EFT.GetTransactionAsync();
            var raw = await rig.EFT.GetLastRawTransactionDataAsync();

            Assert.Equal((TransactionType.Refund, "2", 1.00m), (last.TransactionType, last.EFTTransactionId, last.AmountBreakdown.TotalAmount));
            // The raw data of the refund shows it was sent as the CREDIT command.
            Assert.Contains("<COMMAND>CREDIT</COMMAND>", raw);
        }

        [Fact]
        public async Task A_signature_is_captured_from_the_text_sent()
        {
            using var rig = await Rig.Paired();

            var signature = await rig.EFT.SignatureCapture("Sign for 5.00");

            Assert.Equal("image/svg+xml", signature.MimeType);
            // The signature data is Base64 of an SVG document that contains the prompt text.
            Assert.Contains("Sign for 5.00", Encoding.UTF8.GetString(Convert.FromBase64String(signature.Data)));
        }

        [Fact]
        public async Task SendBatch_is_unsupported()
        {
            using var rig = await Rig.Paired();

#pragma warning disable CS0618
            var error = await Assert.ThrowsAsync<EFTException>(() => rig.EFT.SendBatch());
#pragma warning restore CS0618

            Assert.Equal(EFTException.EFTErrorCode.UnsupportedAction, error.ErrorCode);
        }

        [Fact]
        public async Task Amounts_out_of_range_or_with_three_decimals_are_refused_before_sending()
        {
            using var rig = await InSession();

            // The refused amounts are zero, a negative total, 1000000.00, a total with three
            // decimals, and a negative tip.
            foreach (var request in new[] { Purchase(0m), Purchase(-5m), Purchase(1000000.00m), Purchase(1.234m), Purchase(10m, tip: -1m) })
            {
                var error = await Assert.ThrowsAsync<EFTException>(() => rig.EFT.PurchaseAsync(request));
                Assert.Equal(EFTException.EFTErrorCode.InvalidRequest, error.ErrorCode);
            }
            // The counter is still 1 from the session start, so none of the refused purchases
            // advanced it.
            Assert.Equal(1, rig.EA.VerifonePoint.MacCounter);
        }

        [Fact]
        public async Task A_void_needs_its_three_fields()
        {
            using var rig = await InSession();

            // Each void leaves out exactly one of TransactionId, EFTTransactionId and TenderType.
            foreach (var request in new[]
            {
                new VoidRequest { EFTTransactionId = "1", TenderType = TenderType.CreditCard },
                new VoidRequest { TransactionId = "T1", TenderType = TenderType.CreditCard },
                new VoidRequest { TransactionId = "T1", EFTTransactionId = "1" }
            })
            {
                var error = await Assert.ThrowsAsync<EFTException>(() => rig.EFT.VoidAsync(request));
                Assert.Equal(EFTException.EFTErrorCode.InvalidRequest, error.ErrorCode);
            }
        }

        [Fact]
        public async Task A_purchase_without_a_session_and_a_search_by_terminal_id_are_refused()
        {
            using var rig = await Rig.Paired();

            var noSession = await Assert.ThrowsAsync<EFTException>(() => rig.EFT.PurchaseAsync(Purchase(5.00m)));
            // A lookup by a given id is refused as unsupported even though a lookup with no id
            // works.
            var search = await Assert.ThrowsAsync<EFTException>(() => rig.EFT.GetTransactionAsync("1"));

            Assert.Equal((EFTException.EFTErrorCode.DeviceError, "No active session"), (noSession.ErrorCode, noSession.Message));
            Assert.Equal(EFTException.EFTErrorCode.UnsupportedAction, search.ErrorCode);
        }
    }
}
