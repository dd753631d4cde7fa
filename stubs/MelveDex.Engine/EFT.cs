// Stand-in for the host engine's MelveDex.Engine.Domain.EFT and MelveDex.Engine.Domain.CustomerSignature.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain.CustomerSignature;

namespace MelveDex.Engine.Domain.EFT
{
    public delegate void EFTProgressUpdate(string message);

    public interface IEFT
    {
        event EFTProgressUpdate ProgressUpdate;
        Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest);
        Task<TransactionResponse> RefundAsync(RefundRequest refundRequest);
        Task<TransactionResponse> VoidAsync(VoidRequest voidRequest);
        Task CancelAsync();
        Task SendBatch();
        Task<TransactionResponse> GetTransactionAsync(string eftTransactionId = "", string transactionId = "");
        Task<string> GetLastRawTransactionDataAsync();
    }

    public interface IPED
    {
        Task<SessionResponse> StartSessionAsync(string clientReferenceId);
        Task<SessionResponse> FinishSessionAsync();
    }

    public class AmountBreakdown
    {
        public decimal TotalAmount { get; set; }
        public decimal CashbackAmount { get; set; }
        public decimal TipAmount { get; set; }
        public string CurrencyCode { get; set; }
    }

    public class BaseRequest
    {
        public string TransactionId { get; set; }
        public AmountBreakdown AmountBreakdown { get; set; } = new AmountBreakdown();
        public bool ManualEntry { get; set; }
    }

    public class PurchaseRequest : BaseRequest { }

    public class RefundRequest : BaseRequest
    {
        public string EFTTransactionId { get; set; }
        public TenderType TenderType { get; set; }
    }

    public class VoidRequest : BaseRequest
    {
        public string EFTTransactionId { get; set; }
        public TenderType TenderType { get; set; }
    }

    public class TransactionResponse
    {
        public AmountBreakdown AmountBreakdown { get; set; }
        public Signature CustomerSignature { get; set; }
        public string TransactionId { get; set; }
        public string EFTTransactionId { get; set; }
        public AuthorizationStatus AuthorizationStatus { get; set; }
        public ResultCode ResultCode { get; set; }
        public TenderType TenderType { get; set; }
        public TransactionType TransactionType { get; set; }
        public string MaskedCardNumber { get; set; }
        public EFTVerificationMethod VerificationMethod { get; set; }
        public string EftMessage { get; set; }
        public Receipt MerchantReceipt { get; set; }
        public Receipt CustomerReceipt { get; set; }
    }

    public enum SessionResponse { Successful, SessionAlreadyActive, StartSessionFailed, NoActiveSession, FinishSessionFailed }

    public enum TransactionType { Unknown, Purchase, Refund, Void }

    public enum AuthorizationStatus { Authorized, TransactionCanceled, ManagementPortalResponse, TimeoutError, FatalError }

    public enum ResultCode { Succeeded, Failed, Success = Succeeded, Failure = Failed }

    public enum TenderType { Unknown, CreditCard, DebitCard, GiftCard }

    public enum EFTVerificationMethod { Other }

    public enum ReceiptType { CustomerReceipt, MerchantReceipt, CUSTOMER = CustomerReceipt, MERCHANT = MerchantReceipt }

    public class ReceiptLine
    {
        public string Line { get; set; }
    }

    public interface IAdditionalData
    {
        string Id { get; }
        string Value { get; }
    }

    public class Tags : IAdditionalData
    {
        public string Id { get; set; }
        public string Value { get; set; }
    }

    public class Receipt
    {
        private readonly ReceiptType receiptType;

        public Receipt(ReceiptType receiptType, bool mandatory = false)
        {
            this.receiptType = receiptType;
            Mandatory = mandatory;
        }

        public bool Mandatory { get; }
        public List<ReceiptLine> Lines { get; } = new List<ReceiptLine>();
        public List<IAdditionalData> AdditionalData { get; set; }

        public ReceiptType GetReceiptType() => receiptType;
    }

    public static class AmountService
    {
        /// <summary>
        /// Reads an amount the terminal sent, such as "12.50"; empty text is 0.
        /// </summary>
        public static decimal ParseAmount(string amount) =>
            string.IsNullOrWhiteSpace(amount) ? 0m : decimal.Parse(amount, NumberStyles.Number, CultureInfo.InvariantCulture);
    }

    public static class ReceiptService
    {
        /// <summary>
        /// The customer must get a receipt for every authorized, successful transaction.
        /// </summary>
        public static bool CheckIfMandatoryToPrintCustomerReceipt(TransactionResponse response) =>
            response.AuthorizationStatus == AuthorizationStatus.Authorized && response.ResultCode == ResultCode.Succeeded;

        /// <summary>
        /// The merchant keeps a copy when the customer signed for such a transaction.
        /// </summary>
        public static bool CheckIfMandatoryToPrintMerchantReceipt(TransactionResponse response) =>
            CheckIfMandatoryToPrintCustomerReceipt(response) && response.CustomerSignature != null;
    }

    public class EFTException : EngineException
    {
        public enum EFTErrorCode { Unknown, InvalidRequest, UnsupportedAction, DeviceError, SessionNotActive }

        public EFTException(EFTErrorCode errorCode, string message, Exception innerException = null) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public EFTErrorCode ErrorCode { get; }
    }
}

namespace MelveDex.Engine.Domain.CustomerSignature
{
    public interface ISignature
    {
        Task<Signature> SignatureCapture(string displayText);
    }

    public class Signature
    {
        public Signature(string data, string mimeType)
        {
            Data = data;
            MimeType = mimeType;
        }

        public string Data { get; }
        public string MimeType { get; }
    }

    public class SignatureException : EngineException
    {
        public enum SignatureErrorCode { NoDataAvailable }

        public SignatureException(SignatureErrorCode errorCode, string message, Exception innerException = null) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public SignatureErrorCode ErrorCode { get; }
    }
}
