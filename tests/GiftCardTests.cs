/*
 * Runs gift card operations through a GiftCard built on a paired rig's EA. The covered operations
 * are activate, add value, balance inquiry, close and deactivate. Activated pairs a rig and
 * activates a card with the given amount, so a test starts from a live balance. Other tests check
 * that an action the card's state forbids is declined, that progress is published, and that an
 * unpaired call throws without anything reaching the terminal.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.GiftCard;
using Xunit;

namespace MelveDex.Engine.Plugin.Verifone.Point.Tests
{
    public class GiftCardTests
    {
        /// <summary>
        /// Returns the rig together with the card. The caller disposes the rig.
        /// </summary>
        private static async Task<(Rig, GiftCard)> Activated(decimal amount)
        {
            var rig = await Rig.Paired();
            var giftCard = new GiftCard(rig.EA);
            await giftCard.Activate(amount);
            return (rig, giftCard);
        }

        [Fact]
        public async Task A_card_is_activated()
        {
            using var rig = await Rig.Paired();

            var response = await new GiftCard(rig.EA).Activate(25.00m);

            Assert.Equal((GiftCardResultCode.Approved, ResultCode.Success, TenderType.GiftCard), (response.ProcessResult, response.ResultCode, response.TenderType));
            // Right after activation, the approved amount and the available amount both equal the
            // activation amount.
            Assert.Equal((25.00m, 25.00m), (response.ApprovedAmount, response.AvailableAmount));
            Assert.Equal("GIFT CARD ACTIVATE", response.CustomerReceipt.Lines[0].Line);
        }

        [Fact]
        public async Task Value_is_added()
        {
            var (rig, giftCard) = await Activated(25.00m);
            // A tuple cannot be deconstructed inside a using declaration, so the rig is disposed
            // through a discard instead.
            using var _ = rig;

            var response = await giftCard.AddValue(10.50m);

            // 25.00 activated plus 10.50 added leaves 35.50 available.
            Assert.Equal((GiftCardResultCode.Approved, 10.50m, 35.50m), (response.ProcessResult, response.ApprovedAmount, response.AvailableAmount));
        }

        [Fact]
        public async Task The_balance_is_read()
        {
            var (rig, giftCard) = await Activated(25.00m);
            using var _ = rig;
            await giftCard.AddValue(10.50m);

            var response = await giftCard.BalanceInquiry();

            Assert.Equal(35.50m, response.AvailableAmount);
            // An inquiry approves no amount, so ApprovedAmount stays null.
            Assert.Null(response.ApprovedAmount);
        }

        [Fact]
        public async Task Closing_pays_the_balance_out()
        {
            var (rig, giftCard) = await Activated(20.00m);
            using var _ = rig;

            var response = await giftCard.CloseCard();

            // Closing approves the whole 20.00 balance and leaves 0 available.
            Assert.Equal((GiftCardResultCode.Approved, 20.00m, 0m), (response.ProcessResult, response.ApprovedAmount, response.AvailableAmount));
        }

        [Fact]
        public async Task A_card_is_deactivated_as_a_keyed_entry()
        {
            var (rig, giftCard) = await Activated(20.00m);
            using var _ = rig;

            var response = await giftCard.Deactivate();

            Assert.Equal((GiftCardResultCode.Approved, GiftCardVerificationMethod.Manually), (response.ProcessResult, response.VerificationMethod));
        }

        [Fact]
        public async Task An_action_the_state_forbids_is_declined_and_progress_is_published()
        {
            using var rig = await Rig.Paired();
            var giftCard = new GiftCard(rig.EA);
            var updates = new List<string>();
            giftCard.ProgressUpdate += updates.Add;

            // The card was never activated, so adding value is declined with ResultCode.Failure.
            var response = await giftCard.AddValue(5.00m);

            Assert.Equal((GiftCardResultCode.Declined, ResultCode.Failure), (response.ProcessResult, response.ResultCode));
            // The add-value call publishes exactly two updates in this order, even though the
            // result is a decline.
            Assert.Equal(new[] { "Processing gift card add value", "Processing response" }, updates);
        }

        [Fact]
        public async Task An_unpaired_call_is_not_sent()
        {
            using var rig = new Rig();
            var received = 0;
            rig.Terminal.Received += _ => received++;

            // Unpaired, a gift card call throws PairingNeeded, whereas a session start throws
            // DeviceNotPaired in the same situation.
            var error = await Assert.ThrowsAsync<EAException>(() => new GiftCard(rig.EA).BalanceInquiry());

            Assert.Equal(EAException.EAErrorCode.PairingNeeded, error.ErrorCode);
            // The terminal's Received event never fired, so the request was never sent.
            Assert.Equal(0, received);
        }
    }
}
