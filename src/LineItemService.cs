/*
 * Builds XML TRANSACTION requests for the payment terminal's line-item function, sends them
 * through the EAManagement instance given to the constructor, and turns the reply's RESULT_CODE
 * into a LineItemResult or an exception. Each public method creates a TRANSACTION root holding
 * FUNCTION_TYPE LINE_ITEM and a COMMAND, adds any LINE_ITEM elements, then calls SendToDal and
 * ProcessResponse in that order. SendToDal requires a stored pairing MAC. It increments the
 * persisted counter shared through eaManagement.VerifonePoint and appends MAC_LABEL, COUNTER and
 * MAC before sending. ProcessResponse hands any result code it finds to ProcessResultCode, which
 * returns only for "-1" and throws for every other code.
 */
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.LineItems;
using System;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace MelveDex.Engine.Plugin.Verifone.Point
{
    public class LineItemService : ILineItemService
    {
        /// <summary>
        /// Held as the concrete type; the constructor rejects anything else, so this is never null
        /// after construction.
        /// </summary>
        private EAManagement eaManagement;
        /// <summary>
        /// "#.00" always writes two decimals and drops a zero integer part: 12.5 gives "12.50",
        /// 3.456 gives "3.46", 0.5 gives ".50" and 0 gives ".00".
        /// </summary>
        private const string decimalFormatSpecifier = "#.00";

        public LineItemService(IEAManagement eaManagement)
        {
            // A null argument also fails this type test and ends in the same ConfigurationError
            // exception.
            if (eaManagement is EAManagement)
            {
                this.eaManagement = eaManagement as EAManagement;
            }
            else
            {
                throw new EAException(EAException.EAErrorCode.ConfigurationError, "Unknown EA Management");
            }
        }

        public async Task<LineItemResult> AddLineItems(AddLineItemRequest request)
        {
            Logger.Log(LoggingLevel.Trace, "LineItemService.AddLineItems");

            var requestXml = new XDocument(
                new XElement(XDocumentElements.TRANSACTION.ToString(),
                    new XElement(XDocumentElements.FUNCTION_TYPE.ToString(), FunctionTypes.LINE_ITEM.ToString()),
                    new XElement(XDocumentElements.COMMAND.ToString(), CommandTypes.ADD.ToString())
                    )
                );

            // Each item becomes a LINE_ITEM child of TRANSACTION, appended in list order; an empty
            // list sends a request with only FUNCTION_TYPE and COMMAND.
            foreach (LineItem item in request.LineItems)
            {
                requestXml.Element(XDocumentElements.TRANSACTION.ToString()).Add(
                   new XElement(XDocumentElements.LINE_ITEM.ToString(),
                        new XAttribute(XDocumentAttributes.ITEM_ID.ToString(), item.ItemID),
                        new XElement(XDocumentElements.LINE_ITEM_DESCRIPTION.ToString(), item.Description),
                        new XElement(XDocumentElements.LINE_ITEM_UNIT_PRICE.ToString(), item.UnitPrice.ToString(decimalFormatSpecifier)),
                        new XElement(XDocumentElements.LINE_ITEM_QUANTITY.ToString(), item.Quantity),
                        new XElement(XDocumentElements.LINE_ITEM_AMOUNT.ToString(), item.Amount.ToString(decimalFormatSpecifier)),
                        new XElement(XDocumentElements.LINE_ITEM_DISCOUNT.ToString(), item.Discount.ToString(decimalFormatSpecifier)),
                        new XElement(XDocumentElements.LINE_ITEM_TAX.ToString(), item.Tax.ToString(decimalFormatSpecifier)),
                        new XElement(XDocumentElements.LINE_ITEM_ID.ToString(), item.LineItemID),
                        new XElement(XDocumentElements.LINE_ITEM_CATEGORY.ToString(), item.Category)
                    )
                );

                // Offers are not nested inside the item. Each becomes its own LINE_ITEM sibling
                // placed right after the item, repeating the item's ITEM_ID attribute and
                // LINE_ITEM_ID so it can be tied back to it. It carries OFFER_ fields in place of
                // the item's description, price and category. For an item with two offers the
                // TRANSACTION gets three LINE_ITEM elements in a row.
                if (item.Offers.Count > 0)
                {
                    foreach (Offer offer in item.Offers)
                    {

                        requestXml.Element(XDocumentElements.TRANSACTION.ToString()).Add(
                           new XElement(XDocumentElements.LINE_ITEM.ToString(),
                                new XAttribute(XDocumentAttributes.ITEM_ID.ToString(), item.ItemID),
                                new XElement(XDocumentElements.OFFER_DESCRIPTION.ToString(), offer.Description),
                                new XElement(XDocumentElements.OFFER_UNIT_PRICE.ToString(), offer.UnitPrice.ToString(decimalFormatSpecifier)),
                                new XElement(XDocumentElements.OFFER_QUANTITY.ToString(), offer.Quantity),
                                new XElement(XDocumentElements.OFFER_AMOUNT.ToString(), offer.Amount.ToString(decimalFormatSpecifier)),
                                new XElement(XDocumentElements.OFFER_DISCOUNT.ToString(), offer.Discount.ToString(decimalFormatSpecifier)),
                                new XElement(XDocumentElements.OFFER_TAX.ToString(), offer.Tax.ToString(decimalFormatSpecifier)),
                                new XElement(XDocumentElements.LINE_ITEM_ID.ToString(), item.LineItemID),
                                new XElement(XDocumentElements.OFFER_ID.ToString(), offer.OfferID)
                            )
                        );
                    }
                }
            }

            // Sent on the main port without disconnecting; the authentication elements are added
            // inside SendToDal, after all LINE_ITEM elements.
            XDocument responseXml = await SendToDal(requestXml, false, false);

            return ProcessResponse(responseXml);
        }

        public async Task<LineItemResult> RemoveAllLineItems()
        {
            Logger.Log(LoggingLevel.Trace, "LineItemService.RemoveAllLineItems");

            var requestXml = new XDocument(
                new XElement(XDocumentElements.TRANSACTION.ToString(),
                    new XElement(XDocumentElements.FUNCTION_TYPE.ToString(), FunctionTypes.LINE_ITEM.ToString()),
                    new XElement(XDocumentElements.COMMAND.ToString(), CommandTypes.REMOVEALL.ToString())
                    )
                );

            // The REMOVEALL command carries no LINE_ITEM, so the request holds only FUNCTION_TYPE
            // and COMMAND plus the elements SendToDal appends.
            XDocument responseXml = await SendToDal(requestXml, false, false);

            return ProcessResponse(responseXml);
        }

        public async Task<LineItemResult> RemoveLineItem(RemoveLineItemRequest request)
        {
            Logger.Log(LoggingLevel.Trace, "LineItemService.RemoveLineItem");

            // The single LINE_ITEM here holds only the ITEM_ID attribute; no child fields are sent
            // for REMOVEONE.
            var requestXml = new XDocument(
                new XElement(XDocumentElements.TRANSACTION.ToString(),
                    new XElement(XDocumentElements.FUNCTION_TYPE.ToString(), FunctionTypes.LINE_ITEM.ToString()),
                    new XElement(XDocumentElements.COMMAND.ToString(), CommandTypes.REMOVEONE.ToString()),
                    new XElement(XDocumentElements.LINE_ITEM.ToString(),
                        new XAttribute(XDocumentAttributes.ITEM_ID.ToString(), request.ItemID)
                    )
                )
            );

            XDocument responseXml = await SendToDal(requestXml, false, false);

            return ProcessResponse(responseXml);
        }

        public async Task<LineItemResult> ShowLineItemScreen()
        {
            Logger.Log(LoggingLevel.Trace, "LineItemService.ShowLineItemScreen");

            // SHOW carries no line items, but the terminal's reply still goes through
            // ProcessResponse so error codes surface as exceptions.
            var requestXml = new XDocument(
                new XElement(XDocumentElements.TRANSACTION.ToString(),
                    new XElement(XDocumentElements.FUNCTION_TYPE.ToString(), FunctionTypes.LINE_ITEM.ToString()),
                    new XElement(XDocumentElements.COMMAND.ToString(), CommandTypes.SHOW.ToString())
                    )
                );

            XDocument responseXml = await SendToDal(requestXml, false, false);

            return ProcessResponse(responseXml);
        }

        public async Task<LineItemResult> UpdateLineItem(UpdateLineItemRequest request)
        {
            Logger.Log(LoggingLevel.Trace, "LineItemService.UpdateLineItem");

            // Uses the ADD command with one LINE_ITEM laid out exactly like an item in
            // AddLineItems, with the same two-decimal formatting, but without offers.
            var requestXml = new XDocument(
                new XElement(XDocumentElements.TRANSACTION.ToString(),
                    new XElement(XDocumentElements.FUNCTION_TYPE.ToString(), FunctionTypes.LINE_ITEM.ToString()),
                    new XElement(XDocumentElements.COMMAND.ToString(), CommandTypes.ADD.ToString()),
                    new XElement(XDocumentElements.LINE_ITEM.ToString(),
                        new XAttribute(XDocumentAttributes.ITEM_ID.ToString(), request.ItemID),
                        new XElement(XDocumentElements.LINE_ITEM_DESCRIPTION.ToString(), request.Description),
                        new XElement(XDocumentElements.LINE_ITEM_UNIT_PRICE.ToString(), request.UnitPrice.ToString(decimalFormatSpecifier)),
                        new XElement(XDocumentElements.LINE_ITEM_QUANTITY.ToString(), request.Quantity),
                        new XElement(XDocumentElements.LINE_ITEM_AMOUNT.ToString(), request.Amount.ToString(decimalFormatSpecifier)),
                        new XElement(XDocumentElements.LINE_ITEM_DISCOUNT.ToString(), request.Discount.ToString(decimalFormatSpecifier)),
                        new XElement(XDocumentElements.LINE_ITEM_TAX.ToString(), request.Tax.ToString(decimalFormatSpecifier)),
                        new XElement(XDocumentElements.LINE_ITEM_ID.ToString(), request.LineItemID),
                        new XElement(XDocumentElements.LINE_ITEM_CATEGORY.ToString(), request.Category)
                    )
                )
            );

            XDocument responseXml = await SendToDal(requestXml, false, false);

            return ProcessResponse(responseXml);
        }

        /// <summary>
        /// Both flags keep their defaults at every call site in this class, so each request goes to
        /// the main port and leaves the connection open.
        /// </summary>
        private async Task<XDocument> SendToDal(XDocument requestXml, bool useSecondaryPort = false, bool disconnectOnExit = false)
        {
            Logger.Log(LoggingLevel.Trace, "LineItemService.SendToDal");

            // Checked before the counter is touched, so an unpaired device never advances the
            // stored counter.
            if (string.IsNullOrEmpty(eaManagement.VerifonePoint.MAC))
            {
                throw new EAException(EAException.EAErrorCode.NotPaired, "Pairing is needed to perform this action");
            }

            // The counter is incremented and stored before sending, so a failed send still uses up
            // a value and the next request takes the following number. Example: a stored 41 gives
            // "42" here, and the MAC is computed over the text "42".
            string nextCounter = eaManagement.VerifonePoint.IncrAndReturnCounter().ToString();
            string base64Mac = eaManagement.VerifonePoint.CalculateMacOfCounterReturnBase64String(nextCounter);

            // These three elements are appended after everything the caller added, so they are
            // always the last children of TRANSACTION. The ?. skips them if the root is not
            // TRANSACTION, a case no caller here produces.
            requestXml.Element(XDocumentElements.TRANSACTION.ToString())?.Add(new XElement(XDocumentElements.MAC_LABEL.ToString(), eaManagement.VerifonePoint.MacLabel));
            requestXml.Element(XDocumentElements.TRANSACTION.ToString())?.Add(new XElement(XDocumentElements.COUNTER.ToString(), nextCounter));
            requestXml.Element(XDocumentElements.TRANSACTION.ToString())?.Add(new XElement(XDocumentElements.MAC.ToString(), base64Mac));

            // Read on each call, so a changed UseEncryption setting applies to the next request.
            var useEncryption = eaManagement.GetSettingsService().GetValueBool(SettingType.UseEncryption);

            return await eaManagement.SendToDal(requestXml, useSecondaryPort, useEncryption, disconnectOnExit);
        }

        /// <summary>
        /// A missing response, a missing RESPONSE element or a RESPONSE element without
        /// RESULT_CODE maps to Unknown.
        /// </summary>
        private LineItemResult ProcessResponse(XDocument responseXml)
        {
            Logger.Log(LoggingLevel.Trace, "LineItemService.ProcessResponse");

            // Each step uses ?., so a null document or a missing element yields null rather than
            // throwing.
            string resultCode = responseXml?.Element(XDocumentElements.RESPONSE.ToString())?.Element(XDocumentElements.RESULT_CODE.ToString())?.Value;

            // Any RESULT_CODE text, even an empty one, goes to ProcessResultCode, which throws for
            // all codes except "-1".
            if (resultCode != null)
                return ProcessResultCode(resultCode);

            return LineItemResult.Unknown;
        }

        private LineItemResult ProcessResultCode(string resultCode)
        {
            Logger.Log(LoggingLevel.Trace, "LineItemService.ProcessResultCode");

            // Compared as exact strings, so surrounding whitespace or leading zeros fall through
            // to the default case.
            switch (resultCode)
            {
                case "-1":
                    // The only result code that returns normally.
                    return LineItemResult.ContinueWithNextFunction;
                case "59004":
                    // Raises an EFTException rather than a LineItemsException, so callers that
                    // catch only line-item errors will not see it.
                    throw new EFTException(EFTException.EFTErrorCode.SessionNotActive, "No session active");

                case "59040":
                    throw new LineItemsException(LineItemsException.LineItemErrorCode.Mismatch, "Mismatch");
                case "59041":
                    throw new LineItemsException(LineItemsException.LineItemErrorCode.InvalidCombination, "Invalid combination");
                case "59042":
                    throw new LineItemsException(LineItemsException.LineItemErrorCode.FieldRequired, "Field required");
                case "59043":
                    throw new LineItemsException(LineItemsException.LineItemErrorCode.InvalidField, "Invalid field or decoding failed");
                case "59044":
                    throw new LineItemsException(LineItemsException.LineItemErrorCode.LineItemExists, "Line item exists");
                case "59045":
                    throw new LineItemsException(LineItemsException.LineItemErrorCode.FieldDoesNotExist, "Field does not exist");
                case "59046":
                    throw new LineItemsException(LineItemsException.LineItemErrorCode.FieldNotValidValue, "Not valid value for field");
                case "59047":
                    throw new LineItemsException(LineItemsException.LineItemErrorCode.FieldNegative, "Field cannot be negative");
                case "59048":
                    throw new LineItemsException(LineItemsException.LineItemErrorCode.FieldGreaterThanZero, "Value for field must be greater than 0");

                // Mapped to an EAException with ConfigurationError, the same kind the constructor
                // throws.
                case "59028":
                    throw new EAException(EAException.EAErrorCode.ConfigurationError, "Configuration error");

                default:
                    // Unlisted codes keep the raw code as the exception message so it can be read
                    // from the error.
                    throw new LineItemsException(LineItemsException.LineItemErrorCode.LineItemsUnknownError, resultCode);
            }
        }

    }
}
