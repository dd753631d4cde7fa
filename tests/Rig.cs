using System;
using System.Threading.Tasks;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using PointTerminal;
using Xunit;

// Settings keeps the pairing MAC in a static field, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveDex.Engine.Plugin.Verifone.Point.Tests
{
    /// <summary>
    /// The terminal stand-in on free ports of 127.0.0.1, and the plug-in joined to it as the engine joins it:
    /// the host's settings service, EAManagement with a store of its own, and EFT on top.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        public Rig(bool useEncryption = true)
        {
            Terminal.Start();
            EA = new EAManagement(Settings, new VerifonePoint(new KeyValueStoreService(Guid.NewGuid().ToString())));
            Settings.SetValue(SettingType.Port, Terminal.Port);
            Settings.SetValue(SettingType.SecondaryPort, Terminal.SecondaryPort);
            Settings.SetValue(SettingType.UseEncryption, useEncryption);
            EFT = new EFT(EA);
        }

        public Terminal Terminal { get; } = new Terminal("314159", 0, 0);
        public SettingsService Settings { get; } = new SettingsService();
        public EAManagement EA { get; }
        public EFT EFT { get; }

        public static async Task<Rig> Paired(bool useEncryption = true)
        {
            var rig = new Rig(useEncryption);
            await rig.EA.PairDevice(rig.Terminal.EntryCode);
            return rig;
        }

        public void Dispose()
        {
            EA.ForceDisconnectMainPort();
            Terminal.Dispose();
        }
    }
}
