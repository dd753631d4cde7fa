/*
 * Drives a paired Verifone Point payment device by exchanging XML documents with it. Each public
 * operation checks its input where it has any, then builds a TRANSACTION document. The private
 * SendToDal adds a counter and MAC taken from the pairing data and passes the document to the
 * external-accessory manager. Transaction replies go through ProcessResponse, which reads the
 * result code, amounts, receipts and EMV tag data into a TransactionResponse; session, cancel and
 * signature calls read only the fields they need. Progress text is published to ProgressUpdate
 * subscribers, and non-EngineException failures are wrapped in EFTException or SignatureException.
 */
using Logger = MelveDex.Engine.Core.Logger;
using System;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using System.Linq;
using System.Collections.Generic;
using MelveDex.Engine.Domain.CustomerSignature;
using System.Globalization;

namespace MelveDex.Engine.Plugin.Verifone.Point
{
  /// <summary>
  /// One object serves the payment, PIN-entry-device and signature interfaces, and all device
  /// traffic from any of them goes through the one EAManagement instance it holds.
  /// </summary>
  internal class EFT : IEFT, IPED, ISignature
  {
    /// <summary>
    /// Receives the human-readable status strings sent by PublishProgressUpdate, such as
    /// "Processing purchase request" or the outcome of a cancel.
    /// </summary>
    public event EFTProgressUpdate ProgressUpdate;

    /// <summary>
    /// Typed as the concrete EAManagement because this class reaches VerifonePoint,
    /// ForceDisconnectMainPort and SendToDal through this field.
    /// </summary>
    private EAManagement eaManagement;
    private CultureInfo cultureInfoUS = new CultureInfo("en-US");
    /// <summary>
    /// Longest INVOICE value StartSessionAsync will send; longer ids are cut down to their last six
    /// characters.
    /// </summary>
    private const int clientReferenceIdMaxLength = 6;
    /// <summary>
    /// Format for every amount sent to the device: always two decimals and at least one integer
    /// digit, so 5m becomes "5.00" and 0.5m becomes "0.50".
    /// </summary>
    private const string decimalFormatSpecifier = "#0.00";

    /// <summary>
    /// Rejects any other IEAManagement implementation with InvalidDeviceType, so every later call
    /// can rely on eaManagement being non-null.
    /// </summary>
    public EFT(IEAManagement eaManagement)
    {
      if (eaManagement is EAManagement)
      {
        this.eaManagement = eaManagement as EAManagement;
      }
      else
        throw new EAException(EAException.EAErrorCode.InvalidDeviceType, "Unknown EA management");
    }

    #region PUBLIC FUNCTIONS

    /// <summary>
    /// Always false for this device.
    /// </summary>
    public bool HasJournalScreen
    {
      get { return false; }
    }

    /// <summary>
    /// Sends a PAYMENT/CAPTURE request and maps the device reply to a TransactionResponse marked as
    /// a purchase.
    /// </summary>
    public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
    {
      PublishProgressUpdate("Processing purchase request");

      // VerifyBaseRequestData throws ArgumentException or its subclass
      // ArgumentOutOfRangeException, so every validation failure is reported as InvalidRequest
      // before anything is sent.
      try
      {
        this.VerifyBaseRequestData(purchaseRequest);
      }
      catch (ArgumentException ae)
      {
        throw new EFTException(EFTException.EFTErrorCode.InvalidRequest, ae.Message, ae);
      }

      XDocument requestXml = new XDocument(
          new XElement("TRANSACTION",
              new XElement("FUNCTION_TYPE", FunctionTypes.PAYMENT.ToString()),
              new XElement("COMMAND", CommandTypes.CAPTURE.ToString())));
      // Amounts use the invariant culture so the decimal separator is always a dot, whatever the
      // thread culture; for example 1234.5m is sent as "1234.50".
      requestXml.Element("TRANSACTION").Add(
          new XElement("TRANS_AMOUNT", purchaseRequest.AmountBreakdown.TotalAmount.ToString(decimalFormatSpecifier, CultureInfo.InvariantCulture)));

      // Cashback, tip and manual entry are only added when present, so a plain sale carries just
      // FUNCTION_TYPE, COMMAND and TRANS_AMOUNT, plus the fields SendToDal appends.
      if (purchaseRequest.AmountBreakdown.CashbackAmount > decimal.Zero)
        requestXml.Element("TRANSACTION").Add(
            new XElement("CASHBACK_AMNT", purchaseRequest.AmountBreakdown.CashbackAmount.ToString(decimalFormatSpecifier, CultureInfo.InvariantCulture)));
      if (purchaseRequest.AmountBreakdown.TipAmount > decimal.Zero)
        requestXml.Element("TRANSACTION").Add(
            new XElement("TIP_AMOUNT", purchaseRequest.AmountBreakdown.TipAmount.ToString(decimalFormatSpecifier, CultureInfo.InvariantCulture)));
      if (purchaseRequest.ManualEntry)
        requestXml.Element("TRANSACTION").Add(new XElement("MANUAL_ENTRY", "TRUE"));

      try
      {
        var responseXml = await SendToDal(requestXml);

        PublishProgressUpdate("Processing purchase response");
        TransactionResponse response = new TransactionResponse();
        // ProcessResponse may throw for a session or unsupported-command result code; that
        // exception lands in the catch below.
        ProcessResponse(ref response, responseXml, purchaseRequest.TransactionId);
        // Set after ProcessResponse because ProcessResponse fills TransactionType from the reply's
        // COMMAND, and this call always reports a purchase.
        response.TransactionType = TransactionType.Purchase;

        // AmountBreakdown is null only when the reply had no RESULT_CODE or STATUS_CODE; in that
        // case the request's breakdown object itself is reused.
        if (response.AmountBreakdown == null)
        {
          response.AmountBreakdown = purchaseRequest.AmountBreakdown;
        }
        // The currency code is always taken from the request, because ProcessResponse builds a new
        // breakdown from the reply without setting a currency.
        response.AmountBreakdown.CurrencyCode = purchaseRequest.AmountBreakdown.CurrencyCode;
        Logger.Log(LoggingLevel.Verbose, "Response:" + response.ToString());

        return response;
      }
      catch (Exception ex)
      {
        Logger.Log(LoggingLevel.Error, string.Format("Purchase exception: {0}", ex));
        // Engine exceptions, including those thrown by the device layer, are rethrown unchanged;
        // anything else becomes EFTException with code Unknown, keeping the original as the inner
        // exception.
        if (ex is EngineException) throw;
        throw new EFTException(EFTException.EFTErrorCode.Unknown, ex.Message, ex);
      }
    }

    /// <summary>
    /// Sends a PAYMENT/CREDIT request for the total amount and returns the reply mapped as a
    /// refund.
    /// </summary>
    public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
    {
      PublishProgressUpdate("Processing refund request");

      try
      {
        this.VerifyBaseRequestData(refundRequest);
      }
      catch (ArgumentException ae)
      {
        throw new EFTException(EFTException.EFTErrorCode.InvalidRequest, ae.Message, ae);
      }

      XDocument requestXml = new XDocument(
        new XElement("TRANSACTION",
          new XElement("FUNCTION_TYPE", FunctionTypes.PAYMENT.ToString()),
          new XElement("COMMAND", CommandTypes.CREDIT.ToString()),
          new XElement("TRANS_AMOUNT", refundRequest.AmountBreakdown.TotalAmount.ToString(decimalFormatSpecifier, CultureInfo.InvariantCulture))
          ));

      // Without a terminal reference the device gets an unlinked credit for the amount; with one,
      // CTROUTD and the tender type are added to tie it to that earlier transaction. An unknown
      // tender is sent as an empty PAYMENT_TYPE.
      if (!string.IsNullOrEmpty(refundRequest.EFTTransactionId))
      {
        requestXml.Element("TRANSACTION").Add(
                    new XElement("CTROUTD", refundRequest.EFTTransactionId));
        requestXml.Element("TRANSACTION").Add(
                    new XElement("PAYMENT_TYPE", GetTenderString(refundRequest.TenderType)));
      }

      try
      {
        var responseXml = await SendToDal(requestXml);

        PublishProgressUpdate("Processing refund response");
        TransactionResponse response = new TransactionResponse();
        ProcessResponse(ref response, responseXml, refundRequest.TransactionId);
        response.TransactionType = TransactionType.Refund;

        // Same fallback as in PurchaseAsync: when the reply carried no result code, the request's
        // breakdown object is used and then gets the request's currency.
        response.AmountBreakdown ??= refundRequest.AmountBreakdown;
        response.AmountBreakdown.CurrencyCode = refundRequest.AmountBreakdown.CurrencyCode;

        return response;
      }
      catch (Exception ex)
      {
        Logger.Log(LoggingLevel.Error, string.Format("Refund exception: {0}", ex));
        if (ex is EngineException) throw;
        throw new EFTException(EFTException.EFTErrorCode.Unknown, ex.Message, ex);
      }
    }

    /// <summary>
    /// Voids an earlier transaction identified by its terminal reference and tender. Unlike
    /// purchase and refund, amounts are not validated here.
    /// </summary>
    public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
    {
      PublishProgressUpdate("Processing void request");

      try
      {
        // All three checks run before any device traffic; each ArgumentException becomes an
        // EFTException with InvalidRequest.
        if (String.IsNullOrEmpty(voidRequest.TransactionId))
          throw new ArgumentException("Client reference ID must have value.", "TransactionId");
        if (String.IsNullOrEmpty(voidRequest.EFTTransactionId))
          throw new ArgumentException("Terminal reference ID must have value.", "EFTTransactionId");
        if (voidRequest.TenderType == TenderType.Unknown)
          throw new ArgumentException("Tender type is required when voiding.", "TenderType");
      }
      catch (ArgumentException ae)
      {
        throw new EFTException(EFTException.EFTErrorCode.InvalidRequest, ae.Message, ae);
      }

      // The void request names the transaction only by CTROUTD and PAYMENT_TYPE; no amount is
      // sent.
      XDocument requestXml = new XDocument(
        new XElement("TRANSACTION",
          new XElement("FUNCTION_TYPE", FunctionTypes.PAYMENT.ToString()),
          new XElement("COMMAND", CommandTypes.VOID.ToString()),
          new XElement("CTROUTD", voidRequest.EFTTransactionId),
          new XElement("PAYMENT_TYPE", GetTenderString(voidRequest.TenderType))
          ));

      try
      {
        var responseXml = await SendToDal(requestXml);

        PublishProgressUpdate("Processing void response");
        TransactionResponse response = new TransactionResponse();
        ProcessResponse(ref response, responseXml, voidRequest.TransactionId);
        response.TransactionType = TransactionType.Void;

        // Falls back to the caller's breakdown when the reply had no result code, so
        // voidRequest.AmountBreakdown must be set to avoid a failure on the next line.
        response.AmountBreakdown ??= voidRequest.AmountBreakdown;
        response.AmountBreakdown.CurrencyCode = voidRequest.AmountBreakdown.CurrencyCode;

        return response;
      }
      catch (Exception ex)
      {
        Logger.Log(LoggingLevel.Error, string.Format("Void exception: {0}", ex));
        if (ex is EngineException) throw;
        throw new EFTException(EFTException.EFTErrorCode.Unknown, ex.Message, ex);
      }
    }

    /// <summary>
    /// Asks the device to abort its current operation over the secondary port, so it can be sent
    /// while the main port is busy. It returns no value; the outcome is only published as a
    /// progress message.
    /// </summary>
    public async Task CancelAsync()
    {
      PublishProgressUpdate("Canceling");

      //<TRANSACTION><FUNCTION_TYPE>SECONDARYPORT</FUNCTION_TYPE><COMMAND>CANCEL</COMMAND>
      //</TRANSACTION>

      XDocument requestXml = new XDocument(
        new XElement("TRANSACTION",
          new XElement("FUNCTION_TYPE", FunctionTypes.SECONDARYPORT.ToString()),
          new XElement("COMMAND", CommandTypes.CANCEL.ToString())
          ));
      XDocument responseXml;
      try
      {
        // The request goes through SendToDal, so it still needs pairing and consumes a counter
        // value like any other command.
        responseXml = await SendToDal(requestXml, useSecondaryPort: true);
      }
      catch (Exception ex)
      {
        Logger.Log(LoggingLevel.Error, string.Format("Cancel exception: {0}", ex));
        // A not-paired failure is reported on its own and leaves the main port alone; every other
        // failure forces a disconnect of the main port before the exception is rethrown or
        // wrapped.
        if (ex is EAException)
          if (((EAException)ex).ErrorCode.Equals(EAException.EAErrorCode.DeviceNotPaired))
          {
            PublishProgressUpdate("Device not paired, cancel not allowed");
            throw new EngineException("Device not paired, cancel not allowed", ex);
          }

        PublishProgressUpdate("Failed to cancel");
        eaManagement.ForceDisconnectMainPort();
        if (ex is EngineException) throw;
        throw new EFTException(EFTException.EFTErrorCode.Unknown, ex.Message, ex);
      }

      // A reply without RESULT_CODE "-1" or with an unrecognised SECONDARY_DATA is published as
      // "Cancel error" but does not throw.
      string responseDisplayString = GetCancelResponseDisplayString(responseXml);
      PublishProgressUpdate(responseDisplayString);
    }

    /// <summary>
    /// Kept for interface compatibility; every call fails.
    /// </summary>
    [Obsolete("Method will be depricated in version 2.0, use functions in IReport", false)]
    public async Task SendBatch()
    {
      // The exception is thrown inside Task.Run, so it reaches the caller when the returned task
      // is awaited rather than at the call itself.
      await Task.Run(() =>
      {
        Logger.Log(LoggingLevel.Info, "Unsupported operation: ");
        throw new EFTException(EFTException.EFTErrorCode.UnsupportedAction, "Send Batch is not supported by Verifone");
      });
    }

    /// <summary>
    /// Asks the device to show displayText and capture a signature, then returns the signature
    /// parsed from the reply.
    /// </summary>
    public async Task<Signature> SignatureCapture(string displayText)
    {
      Logger.Log(LoggingLevel.Info, "Signature capture activated");
      XDocument requestXml = new XDocument(
         new XElement("TRANSACTION",
           new XElement("FUNCTION_TYPE", FunctionTypes.DEVICE.ToString()),
           new XElement("COMMAND", CommandTypes.SIGNATURE.ToString()),
           new XElement("DISPLAY_TEXT", displayText)
           ));

      try
      {
        var responseXml = await SendToDal(requestXml);

        PublishProgressUpdate("Processing signature response");
        TransactionResponse response = new TransactionResponse();
        var resultCode = responseXml?.Element("RESPONSE")?.Element("RESULT_CODE")?.Value;
        // Devices may report the outcome in STATUS_CODE instead of RESULT_CODE; either one is
        // checked for the two codes ProcessResultCode turns into exceptions.
        if (String.IsNullOrEmpty(resultCode)) resultCode = responseXml?.Element("RESPONSE")?.Element("STATUS_CODE")?.Value;
        if (resultCode != null) { ProcessResultCode(resultCode); }
        // Returns null rather than throwing when the reply carries no MIME type.
        Signature signature = ProcessSignatureResponse(responseXml);
        Logger.Log(LoggingLevel.Debug, string.Format("Signature captured: {0}", signature));

        return signature;
      }
      catch (Exception ex)
      {
        Logger.Log(LoggingLevel.Error, string.Format("Signature capture exception: {0}", ex));
        // Non-engine failures, such as a failed send, are reported as SignatureException with
        // NoDataAvailable.
        if (ex is EngineException) throw;
        throw new SignatureException(SignatureException.SignatureErrorCode.NoDataAvailable, 
          ex.Message, ex);
      }
    }

    /// <summary>
    /// Only the empty-id case is served, by fetching the device's last transaction; any non-empty
    /// eftTransactionId is rejected as an unsupported action.
    /// </summary>
    public async Task<TransactionResponse> GetTransactionAsync(string eftTransactionId = "", string transactionId = "")
    {
      if (string.IsNullOrEmpty(eftTransactionId))
      {
        return await GetLastTransactionAsync();
      }

      Logger.Log(LoggingLevel.Error, "Unsupported operation: Searching for transactions");
      throw new EFTException(EFTException.EFTErrorCode.UnsupportedAction, "Verifone Point does not support searching for transactions");
    }

    /// <summary>
    /// Fetches the same LAST_TRAN report as GetLastTransactionAsync but returns the reply's XML
    /// text unparsed, closing the connection afterwards.
    /// </summary>
    public async Task<string> GetLastRawTransactionDataAsync()
    {
      var lastTranRequest = new XDocument();
      // The using block closes the writer, so the elements are in lastTranRequest before it is
      // sent.
      using (XmlWriter writer = lastTranRequest.CreateWriter())
      {
        writer.WriteStartDocument();
        writer.WriteStartElement("TRANSACTION");
        writer.WriteElementString("FUNCTION_TYPE", FunctionTypes.REPORT.ToString());
        writer.WriteElementString("COMMAND", CommandTypes.LAST_TRAN.ToString());
        writer.WriteEndElement();
        writer.WriteEndDocument();
      }

      try
      {
        var response = await this.SendToDal(lastTranRequest, disconnectOnExit: true);
        // Returns the whole reply document as text, including the RESPONSE root.
        return response.ToString();
      }
      catch (Exception ex)
      {
        Logger.Log(LoggingLevel.Error, string.Format("Get last raw transaction exception: {0}", ex.Message));
        if (ex is EngineException) throw;
        throw new EFTException(EFTException.EFTErrorCode.Unknown, ex.Message, ex);
      }
    }

    /// <summary>
    /// Opens a device session labelled with the client reference and reports the outcome as a
    /// SessionResponse instead of throwing for device-side refusals.
    /// </summary>
    public async Task<SessionResponse> StartSessionAsync(string clientReferenceId)
    {
      // Keeps the rightmost characters: "ABC12345" (8 characters) becomes "C12345", because
      // Substring starts at 8 - 6 = 2.
      if (clientReferenceId.Length > clientReferenceIdMaxLength)
      {
        clientReferenceId = clientReferenceId.Substring(clientReferenceId.Length - clientReferenceIdMaxLength);
        Logger.Log(LoggingLevel.Information, string.Format(
          "The client reference id is too long and will be shortened to {0}", clientReferenceId));
      }

      XDocument requestXml = new XDocument(
        new XElement("TRANSACTION",
          new XElement("FUNCTION_TYPE", FunctionTypes.SESSION.ToString()),
          new XElement("COMMAND", CommandTypes.START.ToString()),
          new XElement("INVOICE", clientReferenceId)));

      XDocument responseXml;
      try
      {
        responseXml = await SendToDal(requestXml);
      }
      catch (Exception ex)
      {
        Logger.Log(LoggingLevel.Error, string.Format("Start session exception: {0}", ex));
        if (ex is EngineException) throw;
        throw new EFTException(EFTException.EFTErrorCode.Unknown, ex.Message, ex);
      }

      // Only RESULT_CODE is read here, with no STATUS_CODE fallback.
      var resultCode = responseXml?.Element("RESPONSE")?.Element("RESULT_CODE")?.Value;

      if (resultCode != null)
      {
        // "-1" means Successful and "59003" means SessionAlreadyActive; any other code, or a
        // missing one, gives StartSessionFailed.
        if (resultCode == "-1")
          return SessionResponse.Successful;
        if (resultCode == "59003")
          return SessionResponse.SessionAlreadyActive;
      }

      return SessionResponse.StartSessionFailed;
    }

    /// <summary>
    /// Closes the device session and disconnects when the exchange ends.
    /// </summary>
    public async Task<SessionResponse> FinishSessionAsync()
    {
      XDocument requestXml = new XDocument(
        new XElement("TRANSACTION",
          new XElement("FUNCTION_TYPE", FunctionTypes.SESSION.ToString()),
          new XElement("COMMAND", CommandTypes.FINISH.ToString())));

      XDocument responseXml;
      try
      {
        responseXml = await SendToDal(requestXml, disconnectOnExit: true);
      }
      catch (Exception ex)
      {
        Logger.Log(LoggingLevel.Error, string.Format("Finish session exception: {0}", ex));
        if (ex is EngineException) throw;
        throw new EFTException(EFTException.EFTErrorCode.Unknown, ex.Message, ex);
      }

      var resultCode = responseXml?.Element("RESPONSE")?.Element("RESULT_CODE")?.Value;

      // "-1" maps to Successful and "59004" to NoActiveSession; this method does not call
      // ProcessResultCode, so 59004 does not throw here. Anything else, or no code, gives
      // FinishSessionFailed.
      if (resultCode != null)
      {
        if (resultCode == "-1")
          return SessionResponse.Successful;
        if (resultCode == "59004")
          return SessionResponse.NoActiveSession;
      }

      return SessionResponse.FinishSessionFailed;
    }
    #endregion

    /// <summary>
    /// Does nothing when no handler is attached.
    /// </summary>
    private void PublishProgressUpdate(string message)
    {
      if (ProgressUpdate != null)
      {
        ProgressUpdate(message);
      }
    }

    /// <summary>
    /// Shared validation for purchase and refund: a client reference that is not blank, a total
    /// amount that is required, and cashback and tip amounts that may be zero.
    /// </summary>
    private void VerifyBaseRequestData(BaseRequest request)
    {
      if (string.IsNullOrWhiteSpace(request.TransactionId))
      {
        Logger.Log(LoggingLevel.Error, "Client reference id must have value");
        throw new ArgumentException("Client reference id must have value.", "TransactionId");
      }

      VerifyAmount(request.AmountBreakdown.TotalAmount, "AmountBreakdown.TotalAmount", true);
      VerifyAmount(request.AmountBreakdown.CashbackAmount, "AmountBreakdown.CashbackAmount");
      VerifyAmount(request.AmountBreakdown.TipAmount, "AmountBreakdown.TipAmount");
    }

    /// <summary>
    /// Accepted range is 0 &lt; amount &lt;= 999999.99 with at most two decimal places; an optional
    /// amount of exactly zero is skipped.
    /// </summary>
    private void VerifyAmount(decimal amount, string paramName, bool isRequired = false)
    {
      if (isRequired)
      {
        if (amount == decimal.Zero)
        {
          Logger.Log(LoggingLevel.Error, "Required amount can't be 0");
          throw new ArgumentOutOfRangeException(paramName, amount, "Required amount can't be 0.");
        }
      }
      else
      {
        // Returning early lets optional cashback or tip be 0, but a negative optional amount still
        // reaches the check below and is rejected.
        if (amount == decimal.Zero)
        {
          return;
        }
      }

      if (amount <= 0.0m)
      {
        Logger.Log(LoggingLevel.Error, "Amount can't be zero or less");
        throw new ArgumentOutOfRangeException(paramName, amount, "Amount can't be zero or less.");
      }

      if (amount > 999999.99m)
      {
        Logger.Log(LoggingLevel.Error, "Amount is too big, can only be 6 digits");
        throw new ArgumentOutOfRangeException(paramName, amount, "Amount is too big, can only be 6 digits.");
      }

      // decimal.GetBits returns four ints; the fourth holds the sign and scale, with the scale in
      // bits 16 to 23, which is byte 2 of that int.
      var decimalBits = decimal.GetBits(amount);

      // This tests the stored scale, not the numeric value: 12.34m (scale 2) passes, while 12.345m
      // and also 12.340m (both scale 3) are rejected.
      if (BitConverter.GetBytes(decimalBits[3])[2] > 2)
      {
        Logger.Log(LoggingLevel.Error, "Amount has too many decimal digits, max two");
        throw new ArgumentOutOfRangeException(paramName, amount, "Amount has too many decimal digits, max two.");
      }
    }

    /// <summary>
    /// Every device request goes through here, and the given document is changed in place by
    /// appending three authentication elements.
    /// </summary>
    private async Task<XDocument> SendToDal(XDocument requestXml,
        bool useSecondaryPort = false, bool disconnectOnExit = false)
    {
      // An empty MAC means the device is not paired; the DeviceNotPaired code is what CancelAsync
      // checks for.
      if (String.IsNullOrEmpty(eaManagement.VerifonePoint.MAC))
        throw new EAException(EAException.EAErrorCode.DeviceNotPaired, "Pairing is needed to perform this action");
      
      // The counter is advanced before the MAC is computed, so each request is signed over a fresh
      // counter value, even if the send then fails.
      var nextCounter = eaManagement.VerifonePoint.IncrAndReturnCounter().ToString();
      var base64Mac = eaManagement.VerifonePoint.CalculateMacOfCounterReturnBase64String(nextCounter);
      // The ?. skips the elements if the root is not TRANSACTION. Calling this twice on the same
      // document would add duplicate MAC_LABEL, COUNTER and MAC elements.
      requestXml.Element("TRANSACTION")?.Add(new XElement("MAC_LABEL", eaManagement.VerifonePoint.MacLabel));
      requestXml.Element("TRANSACTION")?.Add(new XElement("COUNTER", nextCounter));
      requestXml.Element("TRANSACTION")?.Add(new XElement("MAC", base64Mac));

      // The encryption setting is read on each call, so changing it affects the next request
      // without rebuilding this object.
      bool useEncryption =
          eaManagement.GetSettingsService().GetValueBool(SettingType.UseEncryption);

      return await eaManagement.SendToDal(requestXml, useSecondaryPort, useEncryption, disconnectOnExit);
    }

    /// <summary>
    /// Fills the caller's response from a device reply. The caller must check AmountBreakdown for
    /// null afterwards, because the failure branch leaves it unset.
    /// </summary>
    private void ProcessResponse(ref TransactionResponse response, XDocument responseXml, string clientId)
    {
      Logger.Log(LoggingLevel.Info, "ProcessResponse: XML length=" + responseXml?.ToString().Length);
      // RESULT_CODE wins; STATUS_CODE is used only when RESULT_CODE is missing or empty. If
      // neither is present, the reply is treated as malformed.
      string resultCode = responseXml?.Element("RESPONSE")?.Element("RESULT_CODE")?.Value;
      if (String.IsNullOrEmpty(resultCode))
      {
        resultCode = responseXml?.Element("RESPONSE")?.Element("STATUS_CODE")?.Value;
      }
      if (resultCode != null)
      {
        // Throws for no-active-session or unsupported-command codes before any field is filled.
        ProcessResultCode(resultCode);

        AmountBreakdown ab = new AmountBreakdown();

        // The approved amount is preferred over the requested TRANS_AMOUNT, so a partial approval
        // is reported as approved. A missing value is passed to ParseAmount as an empty string.
        string amount = responseXml?.Element("RESPONSE")?.Element("APPROVED_AMOUNT")?.Value ??
                        responseXml?.Element("RESPONSE")?.Element("TRANS_AMOUNT")?.Value ?? String.Empty;
        ab.TotalAmount = AmountService.ParseAmount(amount);

        amount = responseXml?.Element("RESPONSE")?.Element("CASHBACK_AMNT")?.Value ?? String.Empty;
        ab.CashbackAmount = AmountService.ParseAmount(amount);

        amount = responseXml?.Element("RESPONSE")?.Element("TIP_AMOUNT")?.Value ?? String.Empty;
        ab.TipAmount = AmountService.ParseAmount(amount);

        response.AmountBreakdown = ab;
        response.CustomerSignature = ProcessSignatureResponse(responseXml);
        // INVOICE from the device takes precedence over the caller's id; GetLastTransactionAsync
        // passes "" so it gets the device's value or an empty id.
        response.TransactionId = responseXml?.Element("RESPONSE")?.Element("INVOICE")?.Value ?? clientId;
        response.EFTTransactionId = responseXml?.Element("RESPONSE")?.Element("CTROUTD")?.Value ?? string.Empty;
        response.AuthorizationStatus = MapVerifoneResultCodeToAuthorizationStatus(resultCode);
        response.ResultCode = MapVerifoneResultCodeToResultCode(resultCode);
        response.TenderType = GetTenderType(responseXml?.Element("RESPONSE")?.Element("PAYMENT_TYPE")?.Value);
        // Callers that know the operation overwrite this afterwards; it stands only for
        // GetProcessGetTransactionResponse replies whose COMMAND is not SALE, CREDIT or VOID.
        response.TransactionType = GetTransactionType(responseXml?.Element("RESPONSE")?.Element("COMMAND")?.Value);
        response.MaskedCardNumber = responseXml?.Element("RESPONSE")?.Element("ACCT_NUM")?.Value ?? string.Empty;
        response.VerificationMethod = EFTVerificationMethod.Other;
        // Prefixes the raw code to the device text; for example code "6" with text "X" becomes
        // "(6) X", or "(6) " when RESPONSE_TEXT is absent.
        response.EftMessage = $"({resultCode}) ";
        response.EftMessage += responseXml?.Element("RESPONSE")?.Element("RESPONSE_TEXT")?.Value;

        // Runs after the status, result code and tender are set, because ReceiptService is handed
        // the response being built to decide whether each receipt must be printed.
        List<Receipt> receipts = ParseReceipts(responseXml,
            ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(response),
            ReceiptService.CheckIfMandatoryToPrintMerchantReceipt(response));
        response.MerchantReceipt = receipts.Where(x => x.GetReceiptType() == ReceiptType.MerchantReceipt).FirstOrDefault();
        response.CustomerReceipt = receipts.Where(x => x.GetReceiptType() == ReceiptType.CustomerReceipt).FirstOrDefault();

        // Tag data always goes to the customer receipt; one is created, and not marked mandatory,
        // when the reply had no receipt data.
        var details = ReadTagElements(responseXml);
        if(details != null && details.Count > 0)
        {
          if (response.CustomerReceipt == null) response.CustomerReceipt = new Receipt(ReceiptType.CustomerReceipt);
          response.CustomerReceipt.AdditionalData = details;
        }
      }
      else 
      {
        // In order: an Error/Message element, then RESPONSE_TEXT, then a fixed message. The result
        // is always FatalError and Failed, with the caller's id.
        var errorMessage = responseXml?.Element("Error")?.Element("Message")?.Value ??
                         responseXml?.Element("RESPONSE")?.Element("RESPONSE_TEXT")?.Value ??
                         "MelveDexVeriFonePoint PairDevice POINT response was NULL or malformed";
        response.TransactionId = clientId;
        response.AuthorizationStatus = AuthorizationStatus.FatalError;
        response.ResultCode = ResultCode.Failed;
        response.EftMessage = errorMessage;
      }
    } // ProcessResponse(ref TransactionResponse response, XDocument responseXml, string clientId)

    /// <summary>
    /// Collects EMV_TAG_* elements only when EMV_TAG_4F is present and non-empty, then adds a fixed
    /// set of plain fields whenever they have values. The returned list is never null.
    /// </summary>
    private List<IAdditionalData> ReadTagElements(XDocument responseXml)
    {
      var tagList = new List<IAdditionalData>();
      var key = responseXml?.Element("RESPONSE")?.Element("EMV_TAG_4F")?.Value;
      if (!String.IsNullOrEmpty(key))
      {  
        foreach (var e in responseXml.Element("RESPONSE").Elements())
        {
          // Matches by substring, so any element whose name contains "EMV_TAG_" is copied with its
          // element name as Id.
          if (e.Name.ToString().Contains("EMV_TAG_"))
          {
            tagList.Add(new Tags { Id = e.Name.ToString(), Value = e.Value });
          }
        }
      }
      // These plain fields are added under an EMV_TAG_ prefix; AUTH_CODE, for example, becomes Id
      // "EMV_TAG_AUTH_CODE".
      AdditionalTagValues(ref tagList, responseXml, "AUTH_CODE");
      AdditionalTagValues(ref tagList, responseXml, "TRANS_DATE");
      AdditionalTagValues(ref tagList, responseXml, "TRANS_TIME");
      AdditionalTagValues(ref tagList, responseXml, "APPROVED_AMOUNT");
      AdditionalTagValues(ref tagList, responseXml, "CARDHOLDER");

      return tagList;
    }
    /// <summary>
    /// Adds one entry when the upper-cased element exists with a non-empty value; empty or missing
    /// elements add nothing.
    /// </summary>
    private void AdditionalTagValues(ref List<IAdditionalData> taglist, XDocument responseXml, string key)
    {
      var value = responseXml?.Element("RESPONSE")?.Element(key.ToUpper())?.Value;
      if (!String.IsNullOrEmpty(value)) { taglist.Add(new Tags { Id = $"EMV_TAG_{key.ToUpper()}", Value = value }); }
    }
    /// <summary>
    /// Returns a Signature only when the reply names a MIME type; the signature data defaults to an
    /// empty string if SIGNATUREDATA is missing.
    /// </summary>
    private Signature ProcessSignatureResponse(XDocument responseXml)
    {
      Signature signature = null;

      // Both MIME_TYPE and MIMETYPE spellings are accepted, with MIME_TYPE preferred.
      string signatureMimeType = responseXml?.Element("RESPONSE")?.Element("MIME_TYPE")?.Value ??
                                 responseXml?.Element("RESPONSE")?.Element("MIMETYPE")?.Value ?? String.Empty;

      if (signatureMimeType.Length > 0)
      {
        signature = new Signature(
            responseXml?.Element("RESPONSE")?.Element("SIGNATUREDATA")?.Value ?? String.Empty,
            signatureMimeType);
      }
      return signature;
    }

    /// <summary>
    /// Only two codes throw here: "59004" as DeviceError and "59006" as UnsupportedAction. Every
    /// other code returns so the caller can map it.
    /// </summary>
    private void ProcessResultCode(string resultCode)
    {
      switch (resultCode)
      {
        case "59004":
          Logger.Log(LoggingLevel.Error, "No active session");
          throw new EFTException(EFTException.EFTErrorCode.DeviceError, "No active session");
        case "59006":
          Logger.Log(LoggingLevel.Error, "Command not supported");
          throw new EFTException(EFTException.EFTErrorCode.UnsupportedAction, "Command not supported");
        default:
          break;
      }
    }

    /// <summary>
    /// Turns the SECONDARY_DATA of a successful ("-1") cancel reply into a message: "0" is
    /// Cancelled, "1" is not allowed and "2" is nothing to cancel. Every other case gives "Cancel
    /// error".
    /// </summary>
    private string GetCancelResponseDisplayString(XDocument responseXml)
    {
      var resultCode = responseXml?.Element("RESPONSE")?.Element("RESULT_CODE")?.Value;
      if (!String.IsNullOrEmpty(resultCode) && resultCode.Equals("-1"))
      {
        var cancelResult = responseXml?.Element("RESPONSE")?.Element("SECONDARY_DATA")?.Value;
        if (!String.IsNullOrEmpty(cancelResult))
        {
          switch (cancelResult)
          {
            case "0":
              return "Cancelled";
            case "1":
              return "Cancel not allowed";
            case "2":
              return "No transaction to cancel";
          }
        }
      }
      return "Cancel error";
    }

    /// <summary>
    /// Splits RECEIPT_DATA into merchant and customer receipts by position. Callers pick receipts
    /// by type, so the order of the returned list does not matter.
    /// </summary>
    private List<Receipt> ParseReceipts(XDocument responseXml, bool mandatoryCustomerReceipt, bool mandatoryMerchantReceipt)
    {
      var receipts = new List<Receipt>();
      var receiptsXml = responseXml?.Element("RESPONSE")?.Element("RECEIPT_DATA")?.Elements("RECEIPT");

      // A reply with no RECEIPT_DATA, or one with no RECEIPT children, gives an empty list, and
      // both receipts on the response end up null.
      if (receiptsXml == null)
        return receipts;

      var receiptsXmlList = receiptsXml.ToList();
      if (receiptsXmlList.Count() == 0)
        return receipts;

      // With two or more receipts the first is the merchant copy and the second the customer copy;
      // any further receipts are ignored.
      if (receiptsXmlList.Count() > 1)
      {
        var merchantReceiptXML = receiptsXmlList.ElementAt(0);
        var merchantReceipt = ConstructReceipt(ReceiptType.MerchantReceipt,
            merchantReceiptXML.Elements("TEXTLINE"), mandatoryMerchantReceipt);
        receipts.Add(merchantReceipt);

        var customerReceiptXML = receiptsXmlList.ElementAt(1);
        var customerReceipt = ConstructReceipt(ReceiptType.CustomerReceipt,
            customerReceiptXML.Elements("TEXTLINE"), mandatoryCustomerReceipt);
        receipts.Add(customerReceipt);
      }
      else
      {
        // With exactly one receipt, the same XML element is used for both copies, so the customer
        // and merchant receipts have identical lines and differ only in type and mandatory flag.
        var customerReceiptXML = receiptsXmlList.ElementAt(0);
        var customerReceipt = ConstructReceipt(ReceiptType.CustomerReceipt,
            customerReceiptXML.Elements("TEXTLINE"), mandatoryCustomerReceipt);
        receipts.Add(customerReceipt);

        var merchantReceiptXML = receiptsXmlList.ElementAt(0);
        var merchantReceipt = ConstructReceipt(ReceiptType.MerchantReceipt,
            merchantReceiptXML.Elements("TEXTLINE"), mandatoryMerchantReceipt);
        receipts.Add(merchantReceipt);
      }

      return receipts;
    }

    /// <summary>
    /// Each TEXTLINE element becomes one receipt line, in document order; a receipt with no
    /// TEXTLINE elements is returned with no lines.
    /// </summary>
    private Receipt ConstructReceipt(ReceiptType receiptType,
        IEnumerable<XElement> receiptLinesXML, bool mandatory)
    {
      var receipt = new Receipt(receiptType, mandatory);
      foreach (var receiptLineXML in receiptLinesXML)
      {
        receipt.Lines.Add(new ReceiptLine {Line = receiptLineXML.Value});
      }

      return receipt;
    }

    /// <summary>
    /// Requests the device's last-transaction report, disconnects afterwards, and parses the reply
    /// like a normal transaction result.
    /// </summary>
    private async Task<TransactionResponse> GetLastTransactionAsync()
    {
      PublishProgressUpdate("Getting last transaction");
      var lastTranRequest = new XDocument();
      using (XmlWriter writer = lastTranRequest.CreateWriter())
      {
        writer.WriteStartDocument();
        writer.WriteStartElement("TRANSACTION");
        writer.WriteElementString("FUNCTION_TYPE", FunctionTypes.REPORT.ToString());
        writer.WriteElementString("COMMAND", CommandTypes.LAST_TRAN.ToString());
        writer.WriteEndElement();
        writer.WriteEndDocument();
      }

      XDocument xmlResponse;
      try
      {
        xmlResponse = await this.SendToDal(lastTranRequest, disconnectOnExit: true);
      }
      catch (Exception ex)
      {
        Logger.Log(LoggingLevel.Error, string.Format("Get last transaction exception: {0}", ex));
        if (ex is EngineException) throw;
        throw new EFTException(EFTException.EFTErrorCode.Unknown, ex.Message, ex);
      }

      // Parsing happens outside the try, so a result-code exception from ProcessResponse reaches
      // the caller as thrown rather than being wrapped.
      return ProcessGetTransactionResponse(xmlResponse);
    }

    /// <summary>
    /// The reply's COMMAND chooses the reported type: SALE is a purchase, CREDIT a refund and VOID
    /// a void. Any other value keeps what GetTransactionType derived inside ProcessResponse.
    /// </summary>
    private TransactionResponse ProcessGetTransactionResponse(XDocument deviceResponse)
    {
      var command = deviceResponse.Element("RESPONSE")?.Element("COMMAND")?.Value;
      var response = new TransactionResponse();
      switch (command)
      {
        case "SALE":
          ProcessResponse(ref response, deviceResponse, "");
          response.TransactionType = TransactionType.Purchase;
          break;
        case "CREDIT":
          ProcessResponse(ref response, deviceResponse, "");
          response.TransactionType = TransactionType.Refund;
          break;
        case "VOID":
          ProcessResponse(ref response, deviceResponse, "");
          response.TransactionType = TransactionType.Void;
          break;
        default:
          ProcessResponse(ref response, deviceResponse, "");
          break;
      }

      return response;
    }

    /// <summary>
    /// Only the listed codes are treated as authorized, canceled, portal or timeout results; any
    /// unlisted or unknown code is FatalError.
    /// </summary>
    private AuthorizationStatus MapVerifoneResultCodeToAuthorizationStatus(string resultCode)
    {
      switch (resultCode)
      {
        case "-1":
          return AuthorizationStatus.Authorized;
        case "4":
          return AuthorizationStatus.Authorized;
        case "5":
          return AuthorizationStatus.Authorized;
        case "6":
          return AuthorizationStatus.TransactionCanceled;
        case "7":
          return AuthorizationStatus.Authorized;
        case "10":
          return AuthorizationStatus.Authorized;
        case "59001":
          return AuthorizationStatus.ManagementPortalResponse;
        case "59049":
          return AuthorizationStatus.TimeoutError;
        default:
         return AuthorizationStatus.FatalError;
      }
    }

    /// <summary>
    /// Separate from the authorization mapping, so a code can be canceled yet count as Succeeded:
    /// "6" gives TransactionCanceled here and Succeeded below, and "59049" gives TimeoutError and
    /// Succeeded. Unlisted codes are Failed.
    /// </summary>
    private ResultCode MapVerifoneResultCodeToResultCode(string resultCode)
    {
      switch (resultCode)
      {
        case "-2":
          return ResultCode.Failed;
        case "-1":
          return ResultCode.Succeeded;
        case "0":
          return ResultCode.Failed;
        case "1":
          return ResultCode.Succeeded;
        case "2":
          return ResultCode.Succeeded;
        case "4":
          return ResultCode.Succeeded;
        case "5":
          return ResultCode.Succeeded;
        case "6":
          return ResultCode.Succeeded;
        case "7":
          return ResultCode.Succeeded;
        case "10":
          return ResultCode.Succeeded;
        case "17":
          return ResultCode.Succeeded;
        case "21":
          return ResultCode.Succeeded;
        case "22":
          return ResultCode.Succeeded;
        case "23":
          return ResultCode.Failed;
        case "24":
          return ResultCode.Failed;
        case "25":
          return ResultCode.Failed;
        case "93":
          return ResultCode.Failed;
        case "97":
          return ResultCode.Failed;
        case "1010":
          return ResultCode.Failed;
        case "2098":
          return ResultCode.Failed;
        case "2099":
          return ResultCode.Failed;
        case "2029999":
          return ResultCode.Failed;
        case "59001":
          return ResultCode.Succeeded;
        case "59049":
          return ResultCode.Succeeded;
        case "59050":
          return ResultCode.Succeeded;
        case "61001":
          return ResultCode.Succeeded;
        default:
          return ResultCode.Failed;
      }
    }
    
    /// <summary>
    /// Device names for tenders; any other tender, including Unknown, becomes an empty string,
    /// which RefundAsync then sends as an empty PAYMENT_TYPE.
    /// </summary>
    private string GetTenderString(TenderType tenderType)
    {
      switch (tenderType)
      {
        case TenderType.CreditCard:
          return "CREDIT";
        case TenderType.DebitCard:
          return "DEBIT";
        case TenderType.GiftCard:
          return "GIFT";
        default:
          return "";
      }
    }

    /// <summary>
    /// Reverse of GetTenderString; a null or unrecognised PAYMENT_TYPE gives TenderType.Unknown.
    /// </summary>
    private TenderType GetTenderType(string paymentType)
    {
      switch (paymentType)
      {
        case "CREDIT":
          return TenderType.CreditCard;
        case "DEBIT":
          return TenderType.DebitCard;
        case "GIFT":
          return TenderType.GiftCard;
        default:
          return TenderType.Unknown;
      }
    }

    /// <summary>
    /// Maps the reply's COMMAND; null or any value other than SALE, REFUND or VOID gives
    /// TransactionType.Unknown.
    /// </summary>
    private TransactionType GetTransactionType(string transactionType)
    {
      switch (transactionType)
      {
        case "SALE":
          return TransactionType.Purchase;
        case "REFUND":
          return TransactionType.Refund;
        case "VOID":
          return TransactionType.Void;
        default:
          return TransactionType.Unknown;
      }
    }

  }
}
