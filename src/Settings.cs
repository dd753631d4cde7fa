/*
 * Registers this plugin's settings on the settings service it is given and returns that same
 * service. Each setting has a name, a description, a default value, a data type and a validation
 * callback. The pairing MAC passed in is kept in a static field that the UseEncryption validator
 * reads. Validators return true when a value passes and throw ArgumentException with a message
 * when it fails; the description setting's callback returns false for every value.
 */
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using System;
using System.Linq;

namespace MelveDex.Engine.Plugin.Verifone.Point
{
    /// <summary>
    /// Describe the settings, to be stored/get in the app for this plugin
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Shared by all callers of this static class; each CreateSettings call overwrites it.
        /// </summary>
        internal static string MAC;

        internal static ISettingsService CreateSettings(ISettingsService settingsService, string mac)
        {
            // Set before any setting is added, so the UseEncryption validator sees the current
            // pairing state.
            MAC = mac;

            // System
            settingsService.AddSetting(
                new Setting(SettingType.PluginDescription, 
                "Plugin Description", 
                "Verifone terminal connects through IP address and port (primary and secondary).", 
                DataType.String, 
                value => { return false; }, // not editable
                true,
                false,
                true));

            settingsService.AddSetting(
                new Setting(SettingType.IPAddress, 
                "IP address of device", 
                "127.0.0.1", 
                DataType.String, 
                ValidateIP,
                true));

            settingsService.AddSetting(
                new Setting(SettingType.Port, 
                "Main port for communication", 
                5015, 
                DataType.Int32, 
                ValidatePort,
                true));

            settingsService.AddSetting(
                new Setting(SettingType.SecondaryPort, 
                "Secondary port for communication", 
                5016, 
                DataType.Int32, 
                ValidatePort,
                true));

            settingsService.AddSetting(
                new Setting(SettingType.Timeout, 
                "Socket timeout in seconds", 
                10, 
                DataType.Int32, 
                ValidateTimeout));

            // Its validator refuses any change while a MAC is stored, so this setting can only be
            // changed before pairing.
            settingsService.AddSetting(
                new Setting(SettingType.UseEncryption,
                "Use full packet encryption",
                true,
                DataType.Bool,
                ValidateUseEncryption,
                true));

            return settingsService;
        }

        #region Setting callbacks - validation

        private static bool ValidateIP(object value)
        {
            Logger.Log(LoggingLevel.Trace, "Validating IP address");

            var val = value.ToString();

            if (string.IsNullOrWhiteSpace(val))
            {
                Logger.Log(LoggingLevel.Error, "IP address can't be empty");
                throw new ArgumentException("IP address can't be empty.");
            }

            var ipNumbers = val.Split('.');

            if (ipNumbers.Length != 4)
            {
                Logger.Log(LoggingLevel.Error, "IP address needs to be four integer values (0..254), separated by dots");
                throw new ArgumentException("IP address needs to be four integer values (0..254), separated by dots.");
            }

            if (!ipNumbers.All(r => byte.TryParse(r, out _)))
            {
                Logger.Log(LoggingLevel.Error, "IP address needs to be four integer values (0..254), separated by dots");
                throw new ArgumentException("IP address needs to be four integer values (0..254), separated by dots.");
            }

            return true;
        }

        private static bool ValidatePort(object value)
        {
            if (!int.TryParse(value.ToString(), out var port))
            {
                Logger.Log(LoggingLevel.Error, "Port has to be an integer value");
                throw new ArgumentException("Port has to be an integer value.");
            }

            // Accepts 1 through 65535; 0 is rejected here along with negatives, and a value such
            // as 70000 fails the next check.
            if (port <= 0)
            {
                Logger.Log(LoggingLevel.Error, "Port can't be a negative number");
                throw new ArgumentException("Port can't be a negative number.");
            }

            if (port > ushort.MaxValue)
            {
                Logger.Log(LoggingLevel.Error, "Port can't be bigger than " + ushort.MaxValue);
                throw new ArgumentException("Port can't be bigger than " + ushort.MaxValue + ".");
            }

            return true;
        }

        private static bool ValidateTimeout(object value)
        {
            if (!int.TryParse(value.ToString(), out var timeout))
            {
                Logger.Log(LoggingLevel.Error, "Timeout has to be an integer value");
                throw new ArgumentException("Timeout has to be an integer value.");
            }

            // Zero passes; only negative values are rejected.
            if (timeout < 0)
            {
                Logger.Log(LoggingLevel.Error, "Timeout can't be a negative number");
                throw new ArgumentException("Timeout can't be a negative number.");
            }

            return true;
        }

        private static bool ValidateUseEncryption(object value)
        {
            // Checked before the value is parsed, so while a MAC is stored every value, valid or
            // not, is rejected.
            if (!string.IsNullOrEmpty(MAC))
            {
                Logger.Log(LoggingLevel.Error, "Can't change encryption setting when already paired with device");
                throw new ArgumentException("Can't change encryption setting when already paired with device.");
            }

            // bool.TryParse ignores case and surrounding whitespace, so "true" and " FALSE " pass,
            // while "1" does not.
            if (!bool.TryParse(value.ToString(), out var useEncryption))
            {
                Logger.Log(LoggingLevel.Error, "Use encryption must be either \"True\" or \"False\"");
                throw new ArgumentException("Use encryption must be either \"True\" or \"False\".");
            }

            return true;
        }

        #endregion

    }
}
