// Stand-in for the Verifone Point payment terminal. No terminal can be had here, so this plays one on
// 127.0.0.1: it answers each request from what the request holds and from its own state (pairings,
// session, transactions, one gift card account, the line items shown and the barcodes queued to scan).
// A packet is a 4-byte big-endian length and its bytes: the XML text in UTF-8 or, once paired, a random
// 16-byte IV and the AES-CBC cipher text of it, keyed with the pairing's MAC key.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace PointTerminal
{
    public class Terminal : IDisposable
    {
        private const string Refused = "59002";
        private const string CardNumber = "************1111";
        private readonly object gate = new object();
        private readonly Dictionary<string, (byte[] Key, int Counter)> pairings = new Dictionary<string, (byte[], int)>();
        private readonly Dictionary<string, XElement> transactions = new Dictionary<string, XElement>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private TcpListener main, secondary;
        private ManualResetEventSlim cardWait;
        private XElement lastTransaction;
        private string session;
        private int lastNumber;
        private bool giftActive;
        private decimal giftBalance;

        public Terminal(string entryCode, int port = 5015, int secondaryPort = 5016)
        {
            EntryCode = entryCode;
            Port = port;
            SecondaryPort = secondaryPort;
        }

        public string EntryCode { get; }
        public int Port { get; private set; }
        public int SecondaryPort { get; private set; }

        /// <summary>How long a payment waits for the card, during which a cancel can stop it.</summary>
        public TimeSpan CardWait { get; set; }

        public ConcurrentQueue<string> Barcodes { get; } = new ConcurrentQueue<string>();
        public List<XElement> LineItems { get; } = new List<XElement>();
        public bool WaitingForCard { get { lock (gate) return cardWait != null; } }

        /// <summary>Raised with the text of each request received, marked when it came encrypted.</summary>
        public event Action<string> Received;

        public void Start()
        {
            main = Listen(Port);
            secondary = Listen(SecondaryPort);
            Port = ((IPEndPoint)main.LocalEndpoint).Port;
            SecondaryPort = ((IPEndPoint)secondary.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            main?.Stop();
            secondary?.Stop();
            lock (gate) clients.ForEach(client => client.Dispose());
        }

        private TcpListener Listen(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        lock (gate) clients.Add(client);
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var length = new byte[4];
                    while (true)
                    {
                        stream.ReadExactly(length);
                        var packet = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
                        stream.ReadExactly(packet);
                        var request = Open(packet, out var key);
                        Received?.Invoke(key == null ? request.ToString() : "(encrypted) " + request);
                        packet = Encoding.UTF8.GetBytes(Answer(request.Root).ToString(SaveOptions.DisableFormatting));
                        if (key != null)
                        {
                            using var aes = Aes.Create();
                            aes.Key = key;
                            var iv = RandomNumberGenerator.GetBytes(16);
                            packet = [.. iv, .. aes.EncryptCbc(packet, iv)];
                        }
                        BinaryPrimitives.WriteInt32BigEndian(length, packet.Length);
                        stream.Write(length);
                        stream.Write(packet);
                    }
                }
                catch (Exception)
                {
                    // The client left, or sent what can't be read: the connection ends.
                }
            }
        }

        /// <summary>
        /// A packet that one of the pairings' keys decrypts to XML was encrypted with that key, and its answer
        /// is; any other packet is plain XML.
        /// </summary>
        private XDocument Open(byte[] packet, out byte[] key)
        {
            lock (gate)
            {
                foreach (var pairing in pairings.Values)
                {
                    try
                    {
                        using var aes = Aes.Create();
                        aes.Key = key = pairing.Key;
                        return XDocument.Parse(Encoding.UTF8.GetString(aes.DecryptCbc(packet.AsSpan(16), packet.AsSpan(0, 16))));
                    }
                    catch (Exception) { }
                }
            }
            key = null;
            return XDocument.Parse(Encoding.UTF8.GetString(packet));
        }

        private XElement Answer(XElement request)
        {
            var function = request.Element("FUNCTION_TYPE")?.Value;
            var command = request.Element("COMMAND")?.Value;
            lock (gate)
            {
                if (function == "SECURITY" && command == "REGISTER")
                    return Register(request.Element("ENTRY_CODE")?.Value);
                var refusal = Verify(request);
                if (refusal != null)
                    return Response(Refused, refusal);
                if (function == "SESSION" && command == "START")
                {
                    if (session != null) return Response("59003", "Session already open");
                    session = request.Element("INVOICE")?.Value ?? "";
                    return Response("-1", "Session started");
                }
                if (session == null && (function is "SESSION" or "LINE_ITEM" || command is "CAPTURE" or "CREDIT" or "VOID"))
                    return Response("59004", "No session open");
            }
            if (function == "PAYMENT" && (command is "CAPTURE" or "CREDIT") && !WaitForCard())
                return Response("59001", "Cancelled");

            lock (gate)
            {
                switch (function, command)
                {
                    case ("SESSION", "FINISH"):
                        session = null;
                        return Response("-1", "Session finished");
                    case ("PAYMENT", "CAPTURE" or "CREDIT"):
                        return Transaction(command == "CAPTURE" ? "SALE" : "CREDIT", request, (++lastNumber).ToString(),
                            decimal.Parse(request.Element("TRANS_AMOUNT").Value, CultureInfo.InvariantCulture));
                    case ("PAYMENT", "VOID"):
                        var ctroutd = request.Element("CTROUTD")?.Value ?? "";
                        if (!transactions.TryGetValue(ctroutd, out var original))
                            return Response(Refused, "Unknown transaction " + ctroutd);
                        return Transaction("VOID", request, ctroutd, decimal.Parse(original.Element("APPROVED_AMOUNT").Value, CultureInfo.InvariantCulture));
                    case ("PAYMENT", "ACTIVATE" or "ADD_VALUE" or "BALANCE" or "GIFT_CLOSE" or "DEACTIVATE"):
                        return Gift(request, command);
                    case ("REPORT", "LAST_TRAN"):
                        return lastTransaction ?? Response(Refused, "No transaction yet");
                    case ("SECONDARYPORT", "CANCEL"):
                        if (cardWait == null)
                            return Response("-1", "No transaction to cancel", new XElement("SECONDARY_DATA", "2"));
                        cardWait.Set();
                        return Response("-1", "Cancelled", new XElement("SECONDARY_DATA", "0"));
                    case ("DEVICE", "SIGNATURE"):
                        var image = new XElement("svg", new XElement("text", request.Element("DISPLAY_TEXT")?.Value)).ToString();
                        return Response("-1", "Signature captured", new XElement("MIME_TYPE", "image/svg+xml"),
                            new XElement("SIGNATUREDATA", Convert.ToBase64String(Encoding.UTF8.GetBytes(image))));
                    case ("LINE_ITEM", _):
                        return LineItem(request, command);
                    case ("BARCODE", "BCCONFIG" or "BCTEST" or "BARCODEASYNC_STOP"):
                        return Response("-1", "OK", new XElement("RESULT", "SUCCESS"));
                    case ("BARCODE", "SCAN"):
                        return Barcodes.TryDequeue(out var barcode)
                            ? Response("-1", "OK", new XElement("RESULT", "SUCCESS"), new XElement("BARCODE_DATA", barcode))
                            : Response("-1", "No barcode to scan", new XElement("RESULT", "UNKNOWN"));
                    default:
                        return Response("59006", "Command not supported");
                }
            }
        }

        private static XElement Response(string resultCode, string text, params object[] fields) =>
            new XElement("RESPONSE", new XElement("RESULT_CODE", resultCode), new XElement("RESPONSE_TEXT", text), fields);

        private static XElement Receipt(params string[] lines) =>
            new XElement("RECEIPT", lines.Select(line => new XElement("TEXTLINE", line)));

        private XElement Register(string entryCode)
        {
            if (entryCode != EntryCode)
                return Response(Refused, "Wrong entry code");
            var key = RandomNumberGenerator.GetBytes(32);
            var label = "P_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
            pairings[label] = (key, 0);
            return Response("-1", "Registered", new XElement("MAC_LABEL", label), new XElement("MAC_KEY", Convert.ToBase64String(key)));
        }

        /// <summary>
        /// A signed request names a known MAC label, a counter above the last one taken for it, and the
        /// HMAC-SHA256 of the counter's text keyed with that pairing's key. Returns why not, or null.
        /// </summary>
        private string Verify(XElement request)
        {
            var label = request.Element("MAC_LABEL")?.Value ?? "";
            if (!pairings.TryGetValue(label, out var pairing))
                return "Not paired";
            var counter = request.Element("COUNTER")?.Value ?? "";
            if (!int.TryParse(counter, out var number) || number <= pairing.Counter)
                return "Counter not above the last one";
            if (request.Element("MAC")?.Value != Convert.ToBase64String(HMACSHA256.HashData(pairing.Key, Encoding.UTF8.GetBytes(counter))))
                return "Wrong MAC";
            pairings[label] = (pairing.Key, number);
            return null;
        }

        private bool WaitForCard()
        {
            var wait = new ManualResetEventSlim();
            lock (gate) cardWait = wait;
            var cancelled = wait.Wait(CardWait);
            lock (gate) cardWait = null;
            return !cancelled;
        }

        /// <summary>
        /// Approves a card transaction and keeps it as the last one, and by CTROUTD for a void.
        /// </summary>
        private XElement Transaction(string command, XElement request, string ctroutd, decimal amount)
        {
            var text = amount.ToString("0.00", CultureInfo.InvariantCulture);
            var authCode = "A" + ctroutd.PadLeft(5, '0');
            string[] lines = [command, "INVOICE " + session, "CARD " + CardNumber, "AMOUNT " + text, "AUTH " + authCode, "APPROVED"];
            var response = Response("-1", "APPROVED",
                new XElement("COMMAND", command),
                new XElement("INVOICE", session),
                new XElement("CTROUTD", ctroutd),
                new XElement("PAYMENT_TYPE", request.Element("PAYMENT_TYPE")?.Value ?? "CREDIT"),
                new XElement("TRANS_AMOUNT", text),
                new XElement("APPROVED_AMOUNT", text),
                command == "VOID" ? null : new[] { request.Element("CASHBACK_AMNT"), request.Element("TIP_AMOUNT") },
                new XElement("ACCT_NUM", CardNumber),
                new XElement("CARDHOLDER", "TEST CARD"),
                new XElement("AUTH_CODE", authCode),
                new XElement("TRANS_DATE", DateTime.Now.ToString("yyyy.MM.dd")),
                new XElement("TRANS_TIME", DateTime.Now.ToString("HH:mm:ss")),
                new XElement("EMV_TAG_4F", "A0000000031010"),
                new XElement("EMV_TAG_9F02", ((long)(amount * 100)).ToString("D12")),
                new XElement("EMV_TAG_9F41", ctroutd.PadLeft(8, '0')),
                new XElement("RECEIPT_DATA", Receipt(["MERCHANT COPY", .. lines]), Receipt(["CUSTOMER COPY", .. lines])));
            transactions[ctroutd] = lastTransaction = response;
            return response;
        }

        /// <summary>
        /// The one gift card account: it is activated with a balance, takes value, is read, closed (paying
        /// out its balance) or deactivated; an action its state forbids is declined.
        /// </summary>
        private XElement Gift(XElement request, string command)
        {
            decimal.TryParse(request.Element("TRANS_AMOUNT")?.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount);
            // Only an inactive card can be activated, and only an active one takes the other actions.
            var approved = (command == "ACTIVATE") != giftActive;
            decimal? approvedAmount = null;
            if (approved)
            {
                switch (command)
                {
                    case "ACTIVATE":
                        giftActive = true;
                        approvedAmount = giftBalance = amount;
                        break;
                    case "ADD_VALUE":
                        approvedAmount = amount;
                        giftBalance += amount;
                        break;
                    case "GIFT_CLOSE":
                        approvedAmount = giftBalance;
                        giftActive = false;
                        giftBalance = 0;
                        break;
                    case "DEACTIVATE":
                        giftActive = false;
                        giftBalance = 0;
                        break;
                }
            }
            var number = (++lastNumber).ToString();
            var result = approved ? "APPROVED" : "DECLINED";
            var balance = giftBalance.ToString("0.00", CultureInfo.InvariantCulture);
            var approvedText = approvedAmount?.ToString("0.00", CultureInfo.InvariantCulture);
            return Response(approved ? "-1" : "6", result,
                new XElement("RESULT", result),
                new XElement("TERMINATION_STATUS", approved ? "SUCCESS" : "FAILURE"),
                approvedText == null ? null : new XElement("APPROVED_AMOUNT", approvedText),
                new XElement("AVAILABLE_BALANCE", balance),
                new XElement("TRANS_SEQ_NUMB", number),
                new XElement("INTRN_SEQ_NUM", number),
                new XElement("CTRAUTD", number),
                new XElement("PAYMENT_TYPE", "GIFT"),
                new XElement("ACCT_NUM", "************4242"),
                new XElement("CARDHOLDER", "GIFT CARD"),
                new XElement("CARD_EXP_MONTH", "12"),
                new XElement("CARD_EXP_YEAR", "30"),
                new XElement("CARD_ENTRY_MODE", request.Element("MANUAL_ENTRY")?.Value == "TRUE" ? "KEYED" : "SWIPED"),
                new XElement("RECEIPT_DATA", Receipt("GIFT CARD " + command, "AMOUNT " + (approvedText ?? "-"), "BALANCE " + balance, result)));
        }

        /// <summary>
        /// ADD adds each line item, replacing the item and offers of the same ITEM_ID; an offer joins its item.
        /// </summary>
        private XElement LineItem(XElement request, string command)
        {
            switch (command)
            {
                case "ADD":
                    foreach (var item in request.Elements("LINE_ITEM"))
                    {
                        if (item.Element("OFFER_ID") == null)
                            LineItems.RemoveAll(shown => shown.Attribute("ITEM_ID")?.Value == item.Attribute("ITEM_ID")?.Value);
                        LineItems.Add(new XElement(item));
                    }
                    break;
                case "REMOVEONE":
                    var itemId = request.Element("LINE_ITEM")?.Attribute("ITEM_ID")?.Value;
                    if (LineItems.RemoveAll(shown => shown.Attribute("ITEM_ID")?.Value == itemId) == 0)
                        return Response("59045", "No line item " + itemId);
                    break;
                case "REMOVEALL":
                    LineItems.Clear();
                    break;
                case "SHOW":
                    break;
                default:
                    return Response("59006", "Command not supported");
            }
            return Response("-1", "OK");
        }
    }
}
