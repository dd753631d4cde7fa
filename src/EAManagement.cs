using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using System;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace MelveDex.Engine.Plugin.Verifone.Point
{
    /// <summary>
    /// Talks to the terminal over TCP. Each packet is framed as a 4-byte big-endian length and its bytes:
    /// the XML text in UTF-8 or, with encryption, a random 16-byte IV and the AES-CBC cipher text of it,
    /// keyed with the paired MAC key.
    /// </summary>
    public class EAManagement : IEAManagement
    {
        private readonly ISettingsService settingsService;
        private TcpClient mainPort;

        public EAManagement(ISettingsService settingsService, IVerifonePoint verifonePoint = null)
        {
            this.settingsService = settingsService;
            VerifonePoint = verifonePoint ?? new VerifonePoint();
            Settings.CreateSettings(settingsService, VerifonePoint.MAC);
        }

        public IVerifonePoint VerifonePoint { get; }

        public ISettingsService GetSettingsService()
        {
            return settingsService;
        }

        /// <summary>
        /// Registers with the terminal using the entry code it shows, unsigned and unencrypted, and keeps the
        /// MAC label and key it returns. The encryption setting is locked from then on.
        /// </summary>
        public async Task PairDevice(string entryCode)
        {
            var requestXml = new XDocument(
                new XElement(XDocumentElements.TRANSACTION.ToString(),
                    new XElement(XDocumentElements.FUNCTION_TYPE.ToString(), FunctionTypes.SECURITY.ToString()),
                    new XElement(XDocumentElements.COMMAND.ToString(), CommandTypes.REGISTER.ToString()),
                    new XElement("ENTRY_CODE", entryCode)));

            var response = (await SendToDal(requestXml, false, false, true)).Element(XDocumentElements.RESPONSE.ToString());
            if (response?.Element(XDocumentElements.RESULT_CODE.ToString())?.Value != "-1")
            {
                Logger.Log(LoggingLevel.Error, "Pairing refused");
                throw new EAException(EAException.EAErrorCode.PairingFailed, response?.Element("RESPONSE_TEXT")?.Value ?? "Pairing refused");
            }

            VerifonePoint.EntryCode = entryCode;
            VerifonePoint.MacLabel = response.Element("MAC_LABEL").Value;
            VerifonePoint.MAC = response.Element("MAC_KEY").Value;
            VerifonePoint.MacCounter = 0;
            Settings.MAC = VerifonePoint.MAC;
        }

        /// <summary>
        /// Sends a request and returns the terminal's answer. The main port's connection stays open between
        /// requests unless disconnectOnExit; a secondary port exchange has a connection of its own.
        /// </summary>
        public Task<XDocument> SendToDal(XDocument requestXml, bool useSecondaryPort, bool useEncryption, bool disconnectOnExit)
        {
            return Task.Run(() =>
            {
                var client = useSecondaryPort ? null : mainPort;
                try
                {
                    if (client == null)
                    {
                        var timeout = settingsService.GetValueInt(SettingType.Timeout) * 1000;
                        client = new TcpClient { ReceiveTimeout = timeout, SendTimeout = timeout };
                        client.Connect(settingsService.GetValueString(SettingType.IPAddress),
                            settingsService.GetValueInt(useSecondaryPort ? SettingType.SecondaryPort : SettingType.Port));
                        if (!useSecondaryPort) mainPort = client;
                    }

                    var stream = client.GetStream();
                    var packet = Encoding.UTF8.GetBytes(requestXml.ToString(SaveOptions.DisableFormatting));
                    using var aes = useEncryption ? Aes.Create() : null;
                    if (useEncryption)
                    {
                        aes.Key = Convert.FromBase64String(VerifonePoint.MAC);
                        var iv = RandomNumberGenerator.GetBytes(16);
                        packet = [.. iv, .. aes.EncryptCbc(packet, iv)];
                    }
                    var length = new byte[4];
                    BinaryPrimitives.WriteInt32BigEndian(length, packet.Length);
                    stream.Write(length);
                    stream.Write(packet);

                    stream.ReadExactly(length);
                    packet = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
                    stream.ReadExactly(packet);
                    if (useEncryption)
                        packet = aes.DecryptCbc(packet.AsSpan(16), packet.AsSpan(0, 16));
                    return XDocument.Parse(Encoding.UTF8.GetString(packet));
                }
                catch
                {
                    disconnectOnExit = true;
                    throw;
                }
                finally
                {
                    if (useSecondaryPort)
                        client?.Dispose();
                    else if (disconnectOnExit)
                        ForceDisconnectMainPort();
                }
            });
        }

        public void ForceDisconnectMainPort()
        {
            mainPort?.Dispose();
            mainPort = null;
        }
    }
}
