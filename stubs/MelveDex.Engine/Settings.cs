// Stand-in for the host engine's settings: MelveDex.Engine.Domain and the accessory types of
// MelveDex.Engine.Domain.ExternalAccessoryManagement.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;

namespace MelveDex.Engine.Domain
{
    public enum DataType { String, Int32, Bool }

    public class Setting
    {
        public Setting(SettingType type, string name, object defaultValue, DataType dataType, Func<object, bool> validator,
            bool isMandatory = false, bool isHidden = false, bool isReadOnly = false)
        {
            Type = type;
            Name = name;
            Value = defaultValue;
            DataType = dataType;
            Validator = validator;
            IsMandatory = isMandatory;
            IsHidden = isHidden;
            IsReadOnly = isReadOnly;
        }

        public SettingType Type { get; }
        public string Name { get; }
        public object Value { get; set; }
        public DataType DataType { get; }
        public Func<object, bool> Validator { get; }
        public bool IsMandatory { get; }
        public bool IsHidden { get; }
        public bool IsReadOnly { get; }
    }

    public interface ISettingsService
    {
        void AddSetting(Setting setting);
        void SetValue(SettingType type, object value);
        string GetValueString(SettingType type);
        int GetValueInt(SettingType type);
        bool GetValueBool(SettingType type);
    }

    /// <summary>
    /// Holds the plug-in's settings in memory. SetValue runs the setting's validator first, as the host
    /// does when a user edits a setting: a validator that throws or returns false refuses the value.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        private readonly Dictionary<SettingType, Setting> settings = new Dictionary<SettingType, Setting>();

        public void AddSetting(Setting setting) => settings[setting.Type] = setting;

        public void SetValue(SettingType type, object value)
        {
            if (!settings[type].Validator(value))
                throw new ArgumentException($"{settings[type].Name} can't be changed.");
            settings[type].Value = value;
        }

        public string GetValueString(SettingType type) => settings[type].Value.ToString();

        public int GetValueInt(SettingType type) => Convert.ToInt32(settings[type].Value);

        public bool GetValueBool(SettingType type) => Convert.ToBoolean(settings[type].Value);
    }
}

namespace MelveDex.Engine.Domain.ExternalAccessoryManagement
{
    public enum SettingType { PluginDescription, IPAddress, Port, SecondaryPort, Timeout, UseEncryption }

    public interface IEAManagement
    {
        Task PairDevice(string entryCode);
    }

    public class EAException : EngineException
    {
        public enum EAErrorCode
        {
            InvalidDeviceType, EANotAvailable, ConfigurationError, DeviceNotPaired, PairingFailed, InvalidParameter,
            DEVICE_NOT_READY, PairingNeeded = DeviceNotPaired, NotPaired = DeviceNotPaired, NEEDS_PAIRING = DeviceNotPaired
        }

        public EAException(EAErrorCode errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public EAErrorCode ErrorCode { get; }
    }
}
