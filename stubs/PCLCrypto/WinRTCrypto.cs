// Replacement for PCLCrypto's MAC members that VerifonePoint calls, handing on to System.Security.Cryptography.
using System.Security.Cryptography;

namespace PCLCrypto
{
    public enum MacAlgorithm { HmacSha256 }

    public static class WinRTCrypto
    {
        public static MacAlgorithmProvider MacAlgorithmProvider { get; } = new MacAlgorithmProvider();
    }

    public class MacAlgorithmProvider
    {
        /// <summary>
        /// HMAC-SHA256 is the one algorithm, so the provider serves it as it is.
        /// </summary>
        public MacAlgorithmProvider OpenAlgorithm(MacAlgorithm algorithm) => this;

        public CryptographicHash CreateHash(byte[] keyMaterial) =>
            new CryptographicHash(IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, keyMaterial));
    }

    public class CryptographicHash
    {
        private readonly IncrementalHash hash;

        internal CryptographicHash(IncrementalHash hash)
        {
            this.hash = hash;
        }

        public void Append(byte[] data) => hash.AppendData(data);

        public byte[] GetValueAndReset() => hash.GetHashAndReset();
    }
}
