// Stand-in for the host engine's gift card, line item and barcode reader types:
// MelveDex.Engine.Domain.GiftCard, .LineItems and .BarcodeReader.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.GiftCard.Objects;

namespace MelveDex.Engine.Domain.GiftCard
{
    public interface IGiftCardService
    {
        event EFTProgressUpdate ProgressUpdate;
        Task<GiftCardResponse> Activate(decimal Amount);
        Task<GiftCardResponse> AddValue(decimal Amount);
        Task<GiftCardResponse> BalanceInquiry();
        Task<GiftCardResponse> CloseCard();
        Task<GiftCardResponse> Deactivate();
    }

    public enum GiftCardResultCode { NonFinancial, Captured, Approved, Completed, Declined, Voided }

    public enum GiftCardVerificationMethod { Unknown, Manually, Swiped }

    public class GiftCardException : EngineException
    {
        public enum GiftCardErrorCode { GeneralError, PaymentTypeUnknown }

        public GiftCardException(GiftCardErrorCode errorCode, string message, Exception innerException = null) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public GiftCardErrorCode ErrorCode { get; }
    }
}

namespace MelveDex.Engine.Domain.GiftCard.Objects
{
    public class GiftCardResponse
    {
        public string GiftCardMessage { get; set; }
        public GiftCardResultCode ProcessResult { get; set; }
        public ResultCode ResultCode { get; set; }
        public string ProcessId { get; set; }
        public string PWCTransactionId { get; set; }
        public string GiftCardTransactionId { get; set; }
        public TenderType TenderType { get; set; }
        public string MaskedCardNumber { get; set; }
        public string Cardholder { get; set; }
        public string ExpirationMonth { get; set; }
        public string ExpirationYear { get; set; }
        public GiftCardVerificationMethod VerificationMethod { get; set; }
        public decimal? ApprovedAmount { get; set; }
        public decimal? AvailableAmount { get; set; }
        public Receipt CustomerReceipt { get; set; }
    }
}

namespace MelveDex.Engine.Domain.LineItems
{
    public interface ILineItemService
    {
        Task<LineItemResult> AddLineItems(AddLineItemRequest request);
        Task<LineItemResult> UpdateLineItem(UpdateLineItemRequest request);
        Task<LineItemResult> RemoveLineItem(RemoveLineItemRequest request);
        Task<LineItemResult> RemoveAllLineItems();
        Task<LineItemResult> ShowLineItemScreen();
    }

    public enum LineItemResult { Unknown, ContinueWithNextFunction }

    public class Offer
    {
        public string OfferID { get; set; }
        public string Description { get; set; }
        public decimal UnitPrice { get; set; }
        public int Quantity { get; set; }
        public decimal Amount { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
    }

    public class LineItem
    {
        public string ItemID { get; set; }
        public string LineItemID { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public decimal UnitPrice { get; set; }
        public int Quantity { get; set; }
        public decimal Amount { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
        public List<Offer> Offers { get; set; } = new List<Offer>();
    }

    public class UpdateLineItemRequest : LineItem { }

    public class AddLineItemRequest
    {
        public List<LineItem> LineItems { get; set; } = new List<LineItem>();
    }

    public class RemoveLineItemRequest
    {
        public string ItemID { get; set; }
    }

    public class LineItemsException : EngineException
    {
        public enum LineItemErrorCode
        {
            LineItemsUnknownError, Mismatch, InvalidCombination, FieldRequired, InvalidField, LineItemExists,
            FieldDoesNotExist, FieldNotValidValue, FieldNegative, FieldGreaterThanZero
        }

        public LineItemsException(LineItemErrorCode errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public LineItemErrorCode ErrorCode { get; }
    }
}

namespace MelveDex.Engine.Domain.BarcodeReader
{
    public delegate void BarcodeEventHandler(string code, BarcodeType type);

    public enum ScanMode { SINGLE_SCAN, CONTINUOUS_SCAN }

    public enum BarcodeType { UNKNOWN_1D }

    public interface IBarcodeReaderService
    {
        event BarcodeEventHandler BarcodeRead;
        Task<bool> IntitializeBarcodeReader();
        Task<bool> CheckScanner();
        void PowerOn();
        void PowerOff();
        void SetMode(ScanMode mode);
    }

    public class BarcodeException : EngineException
    {
        public enum BRErrorCode { GENERAL_ERROR, ALREADY_INITIALIZED, CANCELLED, NOT_SUPPORTED }

        public BarcodeException(BRErrorCode errorCode, string message, Exception innerException = null) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public BRErrorCode ErrorCode { get; }
    }
}
