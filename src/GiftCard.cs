/*
 * Runs gift card operations against a Verifone Point terminal: activate, add value, balance
 * inquiry, close and deactivate. Each public operation builds a command-specific XML TRANSACTION,
 * raises a progress update and passes the document to SendToDal. SendToDal appends the MAC label,
 * an incremented counter and a MAC of that counter, then sends the request over the shared
 * EAManagement channel. ProcessResponse maps the RESPONSE elements onto a GiftCardResponse,
 * turning status strings into enums, parsing amounts with en-US rules and keeping the customer
 * receipt. Failures that are not EngineExceptions reach the caller wrapped in a GiftCardException
 * with GeneralError.
 */
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.GiftCard;
using MelveDex.Engine.Domain.GiftCard.Objects;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using MelveDex.Engine.Core;

namespace MelveDex.Engine.Plugin.Verifone.Point
{
    public class GiftCard : IGiftCardService {
        private const string GIFT = "GIFT";
        private const string TRUE = "TRUE";
        /// <summary>
        /// Custom format with at least one integer digit, exactly two decimals and no group
        /// separator. With the invariant culture, 5m becomes "5.00" and 1234.5m becomes "1234.50".
        /// </summary>
        private const string decimalFormatSpecifier = "#0.00";
        public event EFTProgressUpdate ProgressUpdate;

        /// <summary>
        /// Set once by the constructor and never null afterwards. SendToDal reads the pairing
        /// state, counter, settings and transport from it.
        /// </summary>
        private EAManagement eaManagement;

        /// <summary>
        /// Used only to parse amounts from replies; outgoing amounts are formatted with the
        /// invariant culture instead.
        /// </summary>
        readonly CultureInfo cultureInfoUS = new CultureInfo("en-US");

        /// <summary>
        /// Accepts only an EAManagement instance. Null or any other IEAManagement implementation
        /// throws EANotAvailable, so later uses of eaManagement need no null checks.
        /// </summary>
        public GiftCard(IEAManagement eaManagement) 
        {
            if ((eaManagement != null) && (eaManagement is EAManagement))
            {
                this.eaManagement = eaManagement as EAManagement;
            }
            else
            {
                throw new EAException(EAException.EAErrorCode.EANotAvailable, "Unknown EAManagement type");
            }
        }

        public async Task<GiftCardResponse> Activate(decimal Amount)
        {
            Logger.Log(LoggingLevel.Info, "GiftCardActivate()");

            // Elements go in the order FUNCTION_TYPE, COMMAND, PAYMENT_TYPE, TRANS_AMOUNT.
            // SendToDal appends MAC_LABEL, COUNTER and MAC after them, which needs the TRANSACTION
            // root built here.
            XDocument requestXml = new XDocument(
                new XElement("TRANSACTION",
                    new XElement("FUNCTION_TYPE", FunctionTypes.PAYMENT.ToString()),
                    new XElement("COMMAND",
                        CommandTypes.ACTIVATE.ToString()),
                    new XElement("PAYMENT_TYPE", GIFT),
                    new XElement("TRANS_AMOUNT", Amount.ToString(decimalFormatSpecifier, CultureInfo.InvariantCulture))
                )
            );

            try
            {
                PublishProgressUpdate("Processing gift card activation");

                XDocument responseXml = await SendToDal(requestXml);
                return ProcessResponse(responseXml, GiftCardAction.Activate);
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, String.Format("Exception when handling gift card", e));

                // An exception that is already an EngineException is rethrown with its type and
                // stack intact. Anything else becomes a GiftCardException with GeneralError,
                // keeping the original message and the inner exception.
                if (e is EngineException)
                    throw;
                else
                    throw new GiftCardException(GiftCardException.GiftCardErrorCode.GeneralError, e.Message, e);
            }
        }

        /// <summary>
        /// Same request shape as Activate but with the ADD_VALUE command. APPROVED_AMOUNT is read
        /// from the reply for this action.
        /// </summary>
        public async Task<GiftCardResponse> AddValue(decimal Amount)
        {
            Logger.Log(LoggingLevel.Info, "GiftCardAddValue()");

            XDocument requestXml = new XDocument(
                new XElement("TRANSACTION",
                    new XElement("FUNCTION_TYPE", FunctionTypes.PAYMENT.ToString()),
                    new XElement("COMMAND",
                        CommandTypes.ADD_VALUE.ToString()),
                    new XElement("PAYMENT_TYPE", GIFT),
                    new XElement("TRANS_AMOUNT", Amount.ToString(decimalFormatSpecifier, CultureInfo.InvariantCulture))
                )
            );

            try
            {
                PublishProgressUpdate("Processing gift card add value");

                XDocument responseXml = await SendToDal(requestXml);
                return ProcessResponse(responseXml, GiftCardAction.AddValue);
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, String.Format("Exception when handling gift card", e));
                if (e is EngineException)
                    throw;
                else
                    throw new GiftCardException(GiftCardException.GiftCardErrorCode.GeneralError, e.Message, e);
            }
        }

        public async Task<GiftCardResponse> BalanceInquiry()
        {
            Logger.Log(LoggingLevel.Info, "GiftCardBalanceInquiry()");

            // No amount is sent here. ProcessResponse skips APPROVED_AMOUNT for this action and
            // fills only the available balance.
            XDocument requestXml = new XDocument(
                new XElement("TRANSACTION",
                    new XElement("FUNCTION_TYPE", FunctionTypes.PAYMENT.ToString()),
                    new XElement("COMMAND",
                        CommandTypes.BALANCE.ToString()),
                    new XElement("PAYMENT_TYPE", GIFT)
                )
            );

            try
            {
                PublishProgressUpdate("Processing gift card balance");

                XDocument responseXml = await SendToDal(requestXml);
                return ProcessResponse(responseXml, GiftCardAction.BalanceInquiry);
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, String.Format("Exception when handling gift card", e));
                if (e is EngineException)
                    throw;
                else
                    throw new GiftCardException(GiftCardException.GiftCardErrorCode.GeneralError, e.Message, e);
            }
        }

        public async Task<GiftCardResponse> CloseCard()
        {
            Logger.Log(LoggingLevel.Info, "GiftCardCloseCard()");

            // Sends the GIFT_CLOSE command with no amount, while the progress text below speaks of
            // a cancel. APPROVED_AMOUNT is still read from the reply for this action.
            XDocument requestXml = new XDocument(
                new XElement("TRANSACTION",
                    new XElement("FUNCTION_TYPE", FunctionTypes.PAYMENT.ToString()),
                    new XElement("COMMAND",
                        CommandTypes.GIFT_CLOSE.ToString()),
                    new XElement("PAYMENT_TYPE", GIFT)
                )
            );

            try
            {
                PublishProgressUpdate("Processing gift card cancel");

                XDocument responseXml = await SendToDal(requestXml);
                return ProcessResponse(responseXml, GiftCardAction.CloseCard);
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, String.Format("Exception when handling gift card", e));
                if (e is EngineException)
                    throw;
                else
                    throw new GiftCardException(GiftCardException.GiftCardErrorCode.GeneralError, e.Message, e);
            }
        }

        public async Task<GiftCardResponse> Deactivate()
        {
            Logger.Log(LoggingLevel.Info, "GiftCardDeactivate()");

            // Unlike the other requests, this one also carries MANUAL_ENTRY set to TRUE.
            // ProcessResponse does not read an approved amount for it.
            XDocument requestXml = new XDocument(
                new XElement("TRANSACTION",
                    new XElement("FUNCTION_TYPE", FunctionTypes.PAYMENT.ToString()),
                    new XElement("COMMAND",
                        CommandTypes.DEACTIVATE.ToString()),
                    new XElement("PAYMENT_TYPE", GIFT),
                    new XElement("MANUAL_ENTRY", TRUE)
                )
            );

            try
            {
                PublishProgressUpdate("Processing gift card deactivation");

                XDocument responseXml = await SendToDal(requestXml);
                return ProcessResponse(responseXml, GiftCardAction.Deactivate);
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, String.Format("Exception when handling gift card", e));
                if (e is EngineException)
                    throw;
                else
                    throw new GiftCardException(GiftCardException.GiftCardErrorCode.GeneralError, e.Message, e);
            }
        }

        /// <summary>
        /// The null-conditional invoke makes this a no-op when nothing is subscribed. Each
        /// operation raises two updates: its own message and then "Processing response".
        /// </summary>
        private void PublishProgressUpdate(string message)
        {
            ProgressUpdate?.Invoke(message);
        }

        /// <summary>
        /// Every caller in this class keeps the defaults, so useSecondaryPort and disconnectOnExit
        /// are always false here. The document passed in is changed in place by the Add calls.
        /// </summary>
        private async Task<XDocument> SendToDal(XDocument requestXml, bool useSecondaryPort = false, bool disconnectOnExit = false) {
            // Throws before touching the counter or the transport, so an unpaired terminal
            // receives nothing.
            if (String.IsNullOrEmpty(eaManagement.VerifonePoint.MAC)) {
                // No MAC. Pairing is needed.
                throw new EAException(EAException.EAErrorCode.PairingNeeded, "Pairing is needed to perform this action");
            }

            // MAC label and MAC
            string nextCounter = eaManagement.VerifonePoint.IncrAndReturnCounter().ToString();
            // The MAC is computed over the counter's string form, so the COUNTER element sent must
            // be exactly nextCounter. Both come from the same value here.
            string base64Mac = eaManagement.VerifonePoint.CalculateMacOfCounterReturnBase64String(nextCounter);

            // The null-conditional Add does nothing if the document has no TRANSACTION root. Every
            // request built in this class has one.
            requestXml.Element("TRANSACTION")?.Add(
                new XElement("MAC_LABEL", eaManagement.VerifonePoint.MacLabel));

            requestXml.Element("TRANSACTION")?.Add(
                new XElement("COUNTER", nextCounter));

            requestXml.Element("TRANSACTION")?.Add(
                new XElement("MAC", base64Mac));            

            // Read on every send, so a changed encryption setting applies from the next request
            // on.
            bool useEncryption = eaManagement.GetSettingsService().GetValueBool(SettingType.UseEncryption);

            return await eaManagement.SendToDal(requestXml, useSecondaryPort, useEncryption, disconnectOnExit);
        }

        private GiftCardResponse ProcessResponse(XDocument responseXml, GiftCardAction action)
        {
            PublishProgressUpdate("Processing response");

            // RESULT_CODE is preferred. When it is missing or empty, RESULT is used instead;
            // RESULT is also mapped separately to ProcessResult below.
            string resultCode = responseXml?.Element("RESPONSE")?.Element("RESULT_CODE")?.Value;

            if (string.IsNullOrEmpty(resultCode))
            {
                resultCode = responseXml?.Element("RESPONSE")?.Element("RESULT")?.Value;
            }

            GiftCardResponse paymentResponse = new GiftCardResponse
            {
                GiftCardMessage = responseXml?.Element("RESPONSE")?.Element("RESPONSE_TEXT")?.Value
            };

            // A reply with no RESPONSE, or with neither result element, returns a response holding
            // only the message, which may be null. All other fields stay at their defaults.
            if (resultCode == null)
            {
                return paymentResponse;
            }

            // Only "-2" throws. Any other code, success or not, goes on to mapping, where the
            // outcome shows in ResultCode and ProcessResult.
            ProcessResultCode(resultCode);

            // Set GiftCardResponse
            paymentResponse.GiftCardMessage = responseXml?.Element("RESPONSE")?.Element("RESPONSE_TEXT")?.Value;
            paymentResponse.ProcessResult = GetProcessCode(responseXml?.Element("RESPONSE")?.Element("RESULT")?.Value);
            // TERMINATION_STATUS must equal "SUCCESS" exactly. Any other value, including a
            // missing element, gives Failure.
            paymentResponse.ResultCode = GetResultCode(responseXml?.Element("RESPONSE")?.Element("TERMINATION_STATUS")?.Value);
            paymentResponse.ProcessId = responseXml?.Element("RESPONSE")?.Element("TRANS_SEQ_NUMB")?.Value;
            paymentResponse.PWCTransactionId = responseXml?.Element("RESPONSE")?.Element("INTRN_SEQ_NUM")?.Value;
            paymentResponse.GiftCardTransactionId = responseXml?.Element("RESPONSE")?.Element("CTRAUTD")?.Value;
            // GetTenderType throws for CREDIT or DEBIT, which abandons the rest of the mapping.
            // The exception then goes through the calling operation's catch block.
            paymentResponse.TenderType = GetTenderType(responseXml?.Element("RESPONSE")?.Element("PAYMENT_TYPE")?.Value);

            // Card info
            paymentResponse.MaskedCardNumber = responseXml?.Element("RESPONSE")?.Element("ACCT_NUM")?.Value;
            paymentResponse.Cardholder = responseXml?.Element("RESPONSE")?.Element("CARDHOLDER")?.Value;
            paymentResponse.ExpirationMonth = responseXml?.Element("RESPONSE")?.Element("CARD_EXP_MONTH")?.Value;
            paymentResponse.ExpirationYear = responseXml?.Element("RESPONSE")?.Element("CARD_EXP_YEAR")?.Value;
            paymentResponse.VerificationMethod =
                GetVerificationMethod(responseXml?.Element("RESPONSE")?.Element("CARD_ENTRY_MODE")?.Value);

            // Amounts
            string sAmountDecimalPoint = string.Empty;

            // The approved amount is read only for Activate, AddValue and CloseCard.
            if (!(action.Equals(GiftCardAction.Deactivate) || action.Equals(GiftCardAction.BalanceInquiry)))
            {
                decimal dApprovedAmount = 0;
                sAmountDecimalPoint = responseXml?.Element("RESPONSE")?.Element("APPROVED_AMOUNT")?.Value ?? string.Empty;
                // NumberStyles.Float with en-US accepts "25.00", "-3.5" or "1e2", but it rejects
                // "1,234.50" because thousands separators are not allowed. A missing or unparsable
                // value leaves ApprovedAmount unassigned.
                if (decimal.TryParse(sAmountDecimalPoint, NumberStyles.Float, cultureInfoUS, out dApprovedAmount))
                {
                    paymentResponse.ApprovedAmount = dApprovedAmount;
                }
            }

            decimal dBalanceAmount = 0;
            sAmountDecimalPoint = responseXml?.Element("RESPONSE")?.Element("AVAILABLE_BALANCE")?.Value ?? string.Empty;
            // Read for every action under the same parsing rules. For example, "40.00" gives
            // 40.00, while an empty or missing AVAILABLE_BALANCE leaves AvailableAmount
            // unassigned.
            if (decimal.TryParse(sAmountDecimalPoint, NumberStyles.Float, cultureInfoUS, out dBalanceAmount))
            {
                paymentResponse.AvailableAmount = dBalanceAmount;
            }

            // Receipts
            var receiptData = responseXml?.Element("RESPONSE")?.Element("RECEIPT_DATA")?.Value ?? string.Empty;

            // RECEIPT_DATA's Value joins all the text beneath it. A section with no text at all is
            // therefore treated as having no receipt, and ParseReceipts is not called.
            if (receiptData != null && receiptData.Length > 0)
            {
                List<Receipt> receiptList = ParseReceipts(responseXml);

                // Only the customer receipt is kept on the response. If none was built,
                // CustomerReceipt is null.
                paymentResponse.CustomerReceipt = receiptList.Where(x => x.GetReceiptType() == ReceiptType.CUSTOMER).FirstOrDefault();
            }

            return paymentResponse;
        }

        private void ProcessResultCode(string resultCode)
        {
            switch (resultCode)
            {
                case "-2":
                    Logger.Log(LoggingLevel.Error, "XML format incorrect");
                    throw new EAException(EAException.EAErrorCode.InvalidParameter, "XML format incorrect");
            }
        }

        /// <summary>
        /// Matching ignores case after ToUpper. Null, missing or unrecognised values all map to
        /// NonFinancial.
        /// </summary>
        private GiftCardResultCode GetProcessCode(string result)
        {
            switch (result?.ToUpper())
            {
                case "CAPTURED":
                    return GiftCardResultCode.Captured;
                case "APPROVED":
                    return GiftCardResultCode.Approved;
                case "COMPLETED":
                    return GiftCardResultCode.Completed;
                case "DECLINED":
                    return GiftCardResultCode.Declined;
                case "VOIDED":
                    return GiftCardResultCode.Voided;
                default:
                    return GiftCardResultCode.NonFinancial;
            }
        }

        private ResultCode GetResultCode(string terminationStatus)
        {
            // Matching is exact and case-sensitive, unlike GetProcessCode.
            switch (terminationStatus)
            {
                case "SUCCESS":
                    return ResultCode.Success;
                default:
                    return ResultCode.Failure;
            }
        }

        private TenderType GetTenderType(string paymentType)
        {
            // Matching is exact and case-sensitive. Only "GIFT" maps to GiftCard, null or any
            // other unlisted value gives Unknown, and CREDIT or DEBIT throw PaymentTypeUnknown.
            switch (paymentType)
            {
                case "CREDIT":
                    Logger.Log(LoggingLevel.Error, "Wrong tender type: " + paymentType);
                    throw new GiftCardException(GiftCardException.GiftCardErrorCode.PaymentTypeUnknown, "Unexpected and wrong tender type");
                case "DEBIT":
                    Logger.Log(LoggingLevel.Error, "Wrong tender type: " + paymentType);
                    throw new GiftCardException(GiftCardException.GiftCardErrorCode.PaymentTypeUnknown, "Unexpected and wrong tender type");
                case GIFT:
                    return TenderType.GiftCard;
                default:
                    return TenderType.Unknown;
            }
        }

        private GiftCardVerificationMethod GetVerificationMethod(string entryMode)
        {
            // Matching ignores case. Null or anything other than KEYED and SWIPED maps to Unknown.
            switch (entryMode?.ToUpper())
            {
                case "KEYED":
                    return GiftCardVerificationMethod.Manually;
                case "SWIPED":
                    return GiftCardVerificationMethod.Swiped;
                default:
                    return GiftCardVerificationMethod.Unknown;
            }
        }

        private List<Receipt> ParseReceipts(XDocument responseXml)
        {
            List<Receipt> receiptList = new List<Receipt>();

            // Only direct RECEIPT children of RECEIPT_DATA are considered. Null at any step yields
            // an empty list.
            IEnumerable<XElement> receiptElements = responseXml?.Element("RESPONSE")?.Element("RECEIPT_DATA")?.Elements("RECEIPT");

            if (receiptElements == null)
            {
                return receiptList;
            }

            var receipts = receiptElements.ToList();

            if (receipts.Count() == 0)
                return receiptList;

            // With two or more RECEIPT elements, the first is taken as the merchant copy and the
            // second as the customer copy. Any further elements are ignored.
            if (receipts.Count() > 1)
            {

                // Merchant first
                var receipt = receipts.ElementAt(0);
                Receipt merchantReceipt = ConstructReceipt(ReceiptType.MERCHANT, receipt.Elements("TEXTLINE"));
                receiptList.Add(merchantReceipt);

                // Customer second
                receipt = receipts.ElementAt(1);
                Receipt customerReceipt = ConstructReceipt(ReceiptType.CUSTOMER, receipt.Elements("TEXTLINE"));
                receiptList.Add(customerReceipt);

            }
            else
            {

                // Customer first
                var receipt = receipts.ElementAt(0);
                // With exactly one RECEIPT element, both the customer and the merchant receipt are
                // built from that same element, customer first.
                Receipt customerReceipt = ConstructReceipt(ReceiptType.CUSTOMER, receipt.Elements("TEXTLINE"));
                receiptList.Add(customerReceipt);

                // Merchant second
                receipt = receipts.ElementAt(0);
                Receipt merchantReceipt = ConstructReceipt(ReceiptType.MERCHANT, receipt.Elements("TEXTLINE"));
                receiptList.Add(merchantReceipt);

            }

            return receiptList;
        }

        private Receipt ConstructReceipt(ReceiptType receiptType, IEnumerable<XElement> receiptLinesXML)
        {
            Receipt receipt = new Receipt(receiptType);

            // Lines are added in document order, one per TEXTLINE, each holding that element's
            // text. An empty sequence gives a receipt with no lines.
            foreach (var textline in receiptLinesXML)
            {
                receipt.Lines.Add(new ReceiptLine { Line = textline.Value });
            }

            return receipt;
        }

        /// <summary>
        /// Used only inside ProcessResponse, to decide whether APPROVED_AMOUNT is read from the
        /// reply.
        /// </summary>
        private enum GiftCardAction
        {
            Activate,
            AddValue,
            BalanceInquiry,
            CloseCard,
            Deactivate
        }

    }
}
