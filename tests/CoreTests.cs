/*
 * Checks pairing and the session layer through the shared rig. It covers the setting defaults and
 * refused edits, the encryption setting locking once paired, refusal of a wrong entry code and of
 * unpaired requests, and a session round trip with and without encryption. The rig's Settings, EA,
 * Terminal and EFT members work on one shared state, so each test pairs or changes settings before
 * the calls it checks.
 */
using System;
using System.Threading.Tasks;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using Xunit;

namespace MelveDex.Engine.Plugin.Verifone.Point.Tests
{
    public class CoreTests
    {
        [Fact]
        public void Settings_are_registered_with_defaults_and_a_bad_edit_is_refused()
        {
            var settings = new SettingsService();
            // The settings are read only after EAManagement is built over this service. The store
            // is named with a fresh GUID so that this run does not open a store used by an earlier
            // one.
            new EAManagement(settings, new VerifonePoint(new Core.KeyValueStoreService(Guid.NewGuid().ToString())));

            Assert.Equal("127.0.0.1", settings.GetValueString(SettingType.IPAddress));
            Assert.Equal(5015, settings.GetValueInt(SettingType.Port));
            Assert.Equal(5016, settings.GetValueInt(SettingType.SecondaryPort));
            Assert.Equal(10, settings.GetValueInt(SettingType.Timeout));
            Assert.True(settings.GetValueBool(SettingType.UseEncryption));

            // The refused edits are an address with three octets, an octet of 256, port 0,
            // secondary port 65536, a negative timeout, and any edit of PluginDescription.
            Assert.Throws<ArgumentException>(() => settings.SetValue(SettingType.IPAddress, "10.0.0"));
            Assert.Throws<ArgumentException>(() => settings.SetValue(SettingType.IPAddress, "10.0.0.256"));
            Assert.Throws<ArgumentException>(() => settings.SetValue(SettingType.Port, 0));
            Assert.Throws<ArgumentException>(() => settings.SetValue(SettingType.SecondaryPort, 65536));
            Assert.Throws<ArgumentException>(() => settings.SetValue(SettingType.Timeout, -1));
            Assert.Throws<ArgumentException>(() => settings.SetValue(SettingType.PluginDescription, "mine"));
            // None of the refused edits changed the stored address, which is still the default.
            Assert.Equal("127.0.0.1", settings.GetValueString(SettingType.IPAddress));
        }

        [Fact]
        public async Task Encryption_locks_once_paired()
        {
            using var rig = new Rig();
            // Switching encryption off while the rig is unpaired is accepted; the same switch back
            // on is refused once pairing has happened.
            rig.Settings.SetValue(SettingType.UseEncryption, false);

            await rig.EA.PairDevice(rig.Terminal.EntryCode);

            Assert.Throws<ArgumentException>(() => rig.Settings.SetValue(SettingType.UseEncryption, true));
        }

        [Fact]
        public async Task A_wrong_entry_code_is_refused_and_an_unpaired_request_is_not_sent()
        {
            using var rig = new Rig();

            // 000000 is not the terminal's entry code, so pairing fails with this message and the
            // rig stays unpaired.
            var refusal = await Assert.ThrowsAsync<EAException>(() => rig.EA.PairDevice("000000"));
            Assert.Equal("Wrong entry code", refusal.Message);
            // Without pairing, a session start throws with DeviceNotPaired.
            var unpaired = await Assert.ThrowsAsync<EAException>(() => rig.EFT.StartSessionAsync("1"));
            Assert.Equal(EAException.EAErrorCode.DeviceNotPaired, unpaired.ErrorCode);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task A_paired_session_starts_and_finishes(bool useEncryption)
        {
            using var rig = await Rig.Paired(useEncryption);
            var received = "";
            // Holds the raw text of the latest request the terminal got; when encryption is on,
            // that text starts with an (encrypted) prefix.
            rig.Terminal.Received += request => received = request;

            Assert.Equal(SessionResponse.Successful, await rig.EFT.StartSessionAsync("INV0001"));
            Assert.Equal(useEncryption, received.StartsWith("(encrypted)"));
            // A second start while a session is open gives SessionAlreadyActive, and a second
            // finish with none open gives NoActiveSession.
            Assert.Equal(SessionResponse.SessionAlreadyActive, await rig.EFT.StartSessionAsync("INV0002"));
            Assert.Equal(SessionResponse.Successful, await rig.EFT.FinishSessionAsync());
            Assert.Equal(SessionResponse.NoActiveSession, await rig.EFT.FinishSessionAsync());
            // The four session calls above leave the MAC counter at 4.
            Assert.Equal(4, rig.EA.VerifonePoint.MacCounter);

            // Moving the counter back to 3, a value already used, makes the next start give
            // StartSessionFailed.
            rig.EA.VerifonePoint.MacCounter = 3;
            Assert.Equal(SessionResponse.StartSessionFailed, await rig.EFT.StartSessionAsync("INV0003"));
        }
    }
}
