using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using PCLCrypto;
using System;
using System.Text;

namespace MelveDex.Engine.Plugin.Verifone.Point
{
    /// <summary>
    /// This class is for storing a paired point's Mac address, entry code, mac, mac label and mac counter.
    /// </summary>
    internal class VerifonePoint : IVerifonePoint
    {
        private IKeyValueStoreService keyValueStoreService;
        private string entryCode;
        private string macLabel;
        private string mac;
        private int macCounter;

        public VerifonePoint()
            : this(new KeyValueStoreService("MelveDex.Engine.Plugin.Verifone.Point"))
        {
        }

        public VerifonePoint(IKeyValueStoreService keyValueStoreService)
        {
            this.keyValueStoreService = keyValueStoreService;
        }

        /// <summary>
        /// Get or set the entry code for the paired point.
        /// </summary>
        public string EntryCode
        {
            get
            {
                // An entry that was never stored reads back as an empty string, and callers treat
                // an empty MAC as not paired.
                entryCode = keyValueStoreService.GetString("VF_EntryCode", "");
                return entryCode;
            }
            set
            {
                keyValueStoreService.AddOrUpdateString("VF_EntryCode", value);
                entryCode = value;
            }
        }

        /// <summary>
        /// Get or set the mac label for the paired point.
        /// </summary>
        public string MacLabel
        {
            get
            {
                macLabel = keyValueStoreService.GetString("VF_MacLabel", "");
                return macLabel;
            }
            set
            {
                keyValueStoreService.AddOrUpdateString("VF_MacLabel", value);
                macLabel = value;
            }
        }

        /// <summary>
        /// Get or set the mac for the paired point.
        /// </summary>
        public string MAC
        {
            get
            {
                mac = keyValueStoreService.GetString("VF_MAC", "");
                return mac;
            }
            set
            {
                keyValueStoreService.AddOrUpdateString("VF_MAC", value);
                mac = value;
            }
        }

        /// <summary>
        /// Get or set the mac counter for the paired point.
        /// </summary>
        public int MacCounter
        {
            get
            {
                // An unset counter starts at 0, so the first signed request after pairing uses 1.
                macCounter = keyValueStoreService.GetInt("VF_MacCounter", 0);
                return macCounter;
            }
            set
            {
                keyValueStoreService.AddOrUpdateInt("VF_MacCounter", value);
                macCounter = value;
            }
        }

        /// <summary>
        /// Will increment the counter, store it, and return it.
        /// </summary>
        /// <returns><c>MacCounter</c></returns>
        public int IncrAndReturnCounter()
        {
            // This is a read and a write through the store. Two calls running at the same time can
            // read the same value and sign the same counter.
            MacCounter++;
            return MacCounter;
        }

        /// <summary>
        /// Calculate the mac using the counter, returning it as a base64 string.
        /// </summary>
        /// <param name="counter">Counter</param>
        /// <returns>Base64 string of the mac.</returns>
        public string CalculateMacOfCounterReturnBase64String(string counter)
        {
            var data = Encoding.UTF8.GetBytes(counter);
            var provider = WinRTCrypto.MacAlgorithmProvider.OpenAlgorithm(MacAlgorithm.HmacSha256);
            // The stored MAC is Base64 text decoded into the HMAC-SHA256 key. An empty or
            // malformed value throws FormatException here.
            var hasher = provider.CreateHash(Convert.FromBase64String(MAC));
            hasher.Append(data);
            // HMAC-SHA256 always gives 32 bytes, which is 44 Base64 characters.
            var hash = hasher.GetValueAndReset();
            return Convert.ToBase64String(hash);
        }

    }
}
