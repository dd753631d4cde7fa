/*
 * Drives the barcode scanner of a paired terminal through EAManagement's DAL channel: each
 * operation builds a TRANSACTION XML request, SendToDal signs it with a counter and MAC and sends
 * it, and ProcessResponse reads the RESPONSE. IntitializeBarcodeReader sends a BCCONFIG request
 * and sets isActive. PowerOn then either sends a SCAN request and raises BarcodeRead with any
 * returned data, or, if not yet active, calls CheckScanner to set isActive. PowerOff sends
 * BARCODEASYNC_STOP only when active and the mode from SetMode is not SINGLE_SCAN.
 */
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.BarcodeReader;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using System.Xml;
using System.Xml.Linq;
using System.Threading.Tasks;
using MelveDex.Engine.Core;

namespace MelveDex.Engine.Plugin.Verifone.Point
{
    public class BarcodeReader : IBarcodeReaderService
    {
        /// <summary>
        /// The `as` cast yields null for any IEAManagement that is not an EAManagement, so the
        /// constructor's next line would then throw a NullReferenceException; callers must pass the
        /// concrete type.
        /// </summary>
        private EAManagement eaManagement;
        /// <summary>
        /// Sent both as the configured session timeout and as the per-scan timeout, so the two
        /// always match.
        /// </summary>
        int sessionTimeout = 5000;
        /// <summary>
        /// Only PowerOff reads this; it decides whether a stop request is needed.
        /// </summary>
        ScanMode scanMode = ScanMode.SINGLE_SCAN;

        /// <summary>
        /// Read once in the constructor and passed with every request, so a later settings change
        /// has no effect on this instance.
        /// </summary>
        bool useEncryption = false;
        /// <summary>
        /// Gates PowerOn and PowerOff. It becomes true after a successful configuration or when
        /// CheckScanner returns true, and is set back to false only when PowerOn's CheckScanner
        /// call returns false.
        /// </summary>
        bool isActive = false;

        public BarcodeReader(IEAManagement eaManagement)
        {
            this.eaManagement = eaManagement as EAManagement;
            useEncryption = this.eaManagement.GetSettingsService().GetValueBool(SettingType.UseEncryption);
        }


        /// <summary>
        /// Raised from ReadBarcodeData via a thread-pool task, so handlers do not run on the thread
        /// that requested the scan.
        /// </summary>
        public event BarcodeEventHandler BarcodeRead;

        public bool IsHardwareBarcodeReader
        {
            get
            {
                return true;
            }
        }

        public bool ManualScanning
        {
            get
            {
                return true;
            }
        }

        public bool OverrideScanEvent()
        {
            return false;
        }

        /// <summary>
        /// When already active, no request is sent and true is returned at once. A RESULT of
        /// "UNKNOWN" is only logged and still marks the reader active.
        /// </summary>
        public async Task<bool> IntitializeBarcodeReader()
        {
            if (!isActive)
            {
                XDocument requestXml = new XDocument();

                using (XmlWriter writer = requestXml.CreateWriter())
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement(XDocumentElements.TRANSACTION.ToString());
                    writer.WriteElementString(XDocumentElements.FUNCTION_TYPE.ToString(), FunctionTypes.BARCODE.ToString());
                    writer.WriteElementString(XDocumentElements.COMMAND.ToString(), CommandTypes.BCCONFIG.ToString());
                    writer.WriteElementString(BarcodeSettings.BarcodeElement.BCCFG_TRIGMODE.ToString(), "2");
                    writer.WriteElementString(BarcodeSettings.BarcodeElement.BCCFG_AUTOBEEP.ToString(), "1");
                    writer.WriteElementString(BarcodeSettings.BarcodeElement.BCCFG_PICKLIST.ToString(), "0");
                    writer.WriteElementString(BarcodeSettings.BarcodeElement.BCCFG_SESTIMEOUT.ToString(), sessionTimeout.ToString());
                    writer.WriteElementString(BarcodeSettings.BarcodeElement.BCCFG_PHONDISMODE.ToString(), "0");
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }

                // Known result codes and non-success results surface here as engine exceptions and
                // pass through unchanged. Anything else is wrapped as GENERAL_ERROR, which carries
                // e's inner exception rather than e itself.
                try
                {
                    XDocument responseXml = await SendToDal(requestXml);
                    string response = ProcessResponse(responseXml);

                    if (!response.Equals("SUCCESS"))
                    {
                        ProcessWhenNotSuccessful(response, responseXml);
                    }

                    isActive = true;

                }
                catch (System.Exception e)
                {
                   Logger.Log(LoggingLevel.ERROR, e.Message);

                    if (e is EngineException)
                    {
                        throw;
                    }

                    throw new BarcodeException(BarcodeException.BRErrorCode.GENERAL_ERROR, e.Message, e.InnerException);
                }  
            }

            return isActive;
        }

        /// <summary>
        /// Being async void, this returns to the caller at the first await, and the caller cannot
        /// observe its outcome. That is why both branches log every exception here instead of
        /// rethrowing.
        /// </summary>
        public async void PowerOn()
        {
            Logger.Log(LoggingLevel.INFO, "Power on barcode reader");

            if (isActive)
            {
                XDocument requestXml = new XDocument();

                using (XmlWriter writer = requestXml.CreateWriter())
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement(XDocumentElements.TRANSACTION.ToString());
                    writer.WriteElementString(XDocumentElements.FUNCTION_TYPE.ToString(), FunctionTypes.BARCODE.ToString());
                    writer.WriteElementString(XDocumentElements.COMMAND.ToString(), "SCAN");
                    writer.WriteElementString(BarcodeSettings.BarcodeElement.BCSCAN_TIMEOUT.ToString(), sessionTimeout.ToString());
                    writer.WriteElementString(BarcodeSettings.BarcodeElement.BCSCAN_ENCODE.ToString(), "2");
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }

                try
                {
                    // A failure of the send reaches r.Wait() wrapped in an AggregateException, and
                    // that wrapper is what gets logged below. Exceptions from ProcessResponse or
                    // ProcessWhenNotSuccessful arrive unwrapped.
                    await Task.Run(() =>
                    {
                        Task<XDocument> r = SendToDal(requestXml);
                        r.Wait();

                        XDocument responseXml = r.Result;
                        string response = ProcessResponse(responseXml);

                        if (!response.Equals("SUCCESS"))
                        {
                            ProcessWhenNotSuccessful(response, responseXml);
                        }

                       // Runs only after a SUCCESS or "UNKNOWN" result, because any other result
                       // has already thrown.
                       ReadBarcodeData(responseXml);
                    });
                }
                catch (System.Exception e)
                {
                   Logger.Log(LoggingLevel.ERROR, e.Message);
                }
            }
            else
            {
                // An inactive reader is probed with CheckScanner instead of scanning. If the probe
                // throws, isActive keeps its old value.
                try
                {
                    isActive = await CheckScanner();
                }
                catch (System.Exception e)
                {
                   Logger.Log(LoggingLevel.ERROR, e.Message);
                }
            }
        }

        public async void PowerOff()
        {
            Logger.Log(LoggingLevel.INFO, "Power off barcode reader");

            if (isActive)
            {
                // A single scan needs no stop request, so in that mode PowerOff sends nothing.
                if (!scanMode.Equals(ScanMode.SINGLE_SCAN)) //stop continuous
                {
                    XDocument requestXml = new XDocument();

                    using (XmlWriter writer = requestXml.CreateWriter())
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement(XDocumentElements.TRANSACTION.ToString());
                        writer.WriteElementString(XDocumentElements.FUNCTION_TYPE.ToString(), FunctionTypes.BARCODE.ToString());
                        writer.WriteElementString(XDocumentElements.COMMAND.ToString(), "BARCODEASYNC_STOP");                      
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                    }

                    try
                    {
                        XDocument responseXml = await SendToDal(requestXml);
                        string response = ProcessResponse(responseXml);

                        if (!response.Equals("SUCCESS"))
                        {
                            ProcessWhenNotSuccessful(response, responseXml);
                        }
                    }
                    catch (System.Exception e)
                    {
                        Logger.Log(LoggingLevel.ERROR, e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Sends nothing to the device; the mode only affects later PowerOff calls.
        /// </summary>
        public void SetMode(ScanMode mode)
        {           
            scanMode = mode;
        }

        /// <summary>
        /// Sends a BCTEST request. A RESULT of "UNKNOWN" yields false with a warning. Any other
        /// non-success throws ALREADY_INITIALIZED, using the fixed message when the response text
        /// is empty. On success, any BARCODE_DATA in the reply is still delivered through
        /// BarcodeRead.
        /// </summary>
        public async Task<bool> CheckScanner()
        {
            XDocument requestXml = new XDocument();

            using (XmlWriter writer = requestXml.CreateWriter())
            {
                writer.WriteStartDocument();
                writer.WriteStartElement(XDocumentElements.TRANSACTION.ToString());
                writer.WriteElementString(XDocumentElements.FUNCTION_TYPE.ToString(), FunctionTypes.BARCODE.ToString());
                writer.WriteElementString(XDocumentElements.COMMAND.ToString(), "BCTEST");
                writer.WriteElementString("BCSCAN_ENCODE", "0");
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }

            try
            {
                XDocument responseXml = await SendToDal(requestXml);
                string response = ProcessResponse(responseXml);

                if (!response.Equals("SUCCESS"))
                {
                    string errorText = ReadResponseText(responseXml);

                    if (response.Equals("UNKNOWN"))
                    {
                        Logger.Log(LoggingLevel.WARN, errorText);
                        return false;
                    }

                    throw new BarcodeException(BarcodeException.BRErrorCode.ALREADY_INITIALIZED, errorText.Length > 0 ? errorText : "Could not initialize barcode reader");
                }

                ReadBarcodeData(responseXml);
            }
            catch (System.Exception e)
            {
                Logger.Log(LoggingLevel.ERROR, e.Message);

                if (e is EngineException)
                {
                    throw;
                }

                throw new BarcodeException(BarcodeException.BRErrorCode.GENERAL_ERROR, e.Message, e.InnerException);
            }

            return true;
        }

        /// <summary>
        /// Throws NEEDS_PAIRING when no MAC is stored for the terminal. Otherwise it mutates
        /// requestXml by appending MAC_LABEL, COUNTER and MAC to the TRANSACTION root before
        /// sending. A document without that root is sent without them.
        /// </summary>
        private async Task<XDocument> SendToDal(XDocument requestXml, bool useSecondaryPort = false, bool disconnectOnExit = false)
        {
            if (string.IsNullOrEmpty(eaManagement.VerifonePoint.MAC))
            {
                throw new EAException(EAException.EAErrorCode.NEEDS_PAIRING, "Pairing is needed to perform this action");
            }

            // The counter is incremented before the send, so a failed send still uses up a counter
            // value. The MAC is computed over the counter's string form, the same string placed in
            // COUNTER.
            string nextCounter = eaManagement.VerifonePoint.IncrAndReturnCounter().ToString();
            string base64Mac = eaManagement.VerifonePoint.CalculateMacOfCounterReturnBase64String(nextCounter);

            // Add mac properties to transaction
            requestXml.Element("TRANSACTION")?.Add(new XElement("MAC_LABEL", eaManagement.VerifonePoint.MacLabel));
            requestXml.Element("TRANSACTION")?.Add(new XElement("COUNTER", nextCounter));
            requestXml.Element("TRANSACTION")?.Add(new XElement("MAC", base64Mac));

            return await eaManagement.SendToDal(requestXml, useSecondaryPort, useEncryption, disconnectOnExit);
        }


        /// <summary>
        /// RESULT_CODE is used first. STATUS_CODE is used when RESULT_CODE is missing or empty. If
        /// neither element exists, GENERAL_ERROR is thrown with ReadResponseText's message.
        /// Otherwise known codes throw, and the RESULT text is returned, or an empty string when
        /// absent. For example, RESULT_CODE "59006" throws NOT_SUPPORTED before RESULT is read.
        /// </summary>
        private string ProcessResponse(XDocument responseXml)
        {
            string status = responseXml?.Element("RESPONSE")?.Element("RESULT_CODE")?.Value;

            if (string.IsNullOrEmpty(status))
            {
                status = responseXml?.Element("RESPONSE")?.Element("STATUS_CODE")?.Value;
            }

            if (status != null)
            {
                ProcessResultCode(status);
                return responseXml?.Element("RESPONSE")?.Element("RESULT")?.Value ?? string.Empty;
            }
            else throw new BarcodeException(BarcodeException.BRErrorCode.GENERAL_ERROR, ReadResponseText(responseXml));
        }

        /// <summary>
        /// An Error/Message element takes precedence over RESPONSE/RESPONSE_TEXT. The fixed
        /// fallback means the result is never null, though it can be empty when the element exists
        /// with no text.
        /// </summary>
        private string ReadResponseText(XDocument responseXml)
        {
            string doubleCheckErrorMessage = responseXml?.Element("Error")?.Element("Message")?.Value;
            string errorText = doubleCheckErrorMessage ?? responseXml?.Element("RESPONSE")?.Element("RESPONSE_TEXT")?.Value ?? "MelveDexVeriFonePoint PairDevice POINT response was NULL or malformed";
            return errorText;
        }


        /// <summary>
        /// Only non-empty data raises the event. The task is not awaited, so callers continue
        /// before handlers run. The type is always reported as UNKNOWN_1D.
        /// </summary>
        private void ReadBarcodeData(XDocument responseXml)
        {
            string barcodeData = responseXml?.Element("RESPONSE")?.Element("BARCODE_DATA")?.Value;

            if (barcodeData != null && barcodeData.Length > 0)
            {
                Task.Run(() =>
                {
                    OnBarcodeScanned(barcodeData, BarcodeType.UNKNOWN_1D);
                });
            }
        }

        /// <summary>
        /// Only these three codes throw. Every other code returns normally, and the caller then
        /// judges success from the RESULT text.
        /// </summary>
        private void ProcessResultCode(string resultCode)
        {
            switch (resultCode)
            {
                case "59001":
                    throw new BarcodeException(BarcodeException.BRErrorCode.CANCELLED, "Canncelled");
                case "59006":
                    throw new BarcodeException(BarcodeException.BRErrorCode.NOT_SUPPORTED, "Not supported by device");
                case "99997":
                    throw new EAException(EAException.EAErrorCode.DEVICE_NOT_READY, "Startup process is running, please wait");
            }
        }


        /// <summary>
        /// "UNKNOWN" is tolerated with a warning. Every other non-SUCCESS result throws
        /// ALREADY_INITIALIZED carrying the response text.
        /// </summary>
        private void ProcessWhenNotSuccessful(string response, XDocument responseXml)
        {
            if (!response.Equals("SUCCESS"))
            {
                string errorText = ReadResponseText(responseXml);

                if (response.Equals("UNKNOWN"))
                {
                    Logger.Log(LoggingLevel.WARN, errorText);
                }
                else
                {
                    throw new BarcodeException(BarcodeException.BRErrorCode.ALREADY_INITIALIZED, errorText);
                }
            }
        }

        /// <summary>
        /// Nothing happens when no handler is subscribed. Handlers run synchronously on whichever
        /// thread calls this method.
        /// </summary>
        public void OnBarcodeScanned(string code, BarcodeType type)
        {
            Logger.Log(LoggingLevel.VERBOSE, "OnBarcodeScanned event fired");
            BarcodeRead?.Invoke(code, type);
        }

    }
}
