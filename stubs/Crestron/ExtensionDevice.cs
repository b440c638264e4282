// Stand-in for the Crestron SDK's extension device base (Crestron.RAD.DeviceTypes.ExtensionDevice), with the host-side calls the host stand-in needs.
using System;
using System.Collections.Generic;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Transports;

namespace Crestron.RAD.DeviceTypes.ExtensionDevice
{
    public class UserAttribute
    {
        public string Id { get; set; }
        public UserAttributeDataType DataType { get; set; }
        public string DefaultValue { get; set; }
    }

    public abstract class AExtensionDevice
    {
        public Action onCommit;

        public List<UserAttribute> UserAttributes { get; } = new List<UserAttribute>();

        public Dictionary<string, IPropertyValue> Properties { get; } = new Dictionary<string, IPropertyValue>();

        private Dictionary<string, object> _settings { get; } = new Dictionary<string, object>();

        protected ISerialTransport ConnectionTransport { get; set; }

        public ABaseDriverProtocol DeviceProtocol { get; protected set; }

        protected object DriverData { get; set; }

        public bool Connected { get; protected set; }

        /// <summary>
        /// Only the id, data type and default are kept; the label, description, persistence and
        /// connection requirement are ignored here, whereas the SDK passes them to the host, which
        /// shows the attribute to the installer.
        /// </summary>
        protected void AddUserAttribute(UserAttributeType type, string attributeId, string label, string description,
            bool persistent, UserAttributeRequiredForConnectionType requiredForConnection, UserAttributeDataType dataType,
            string defaultValue, string displayValue = null)
        {
            UserAttributes.Add(new UserAttribute { Id = attributeId, DataType = dataType, DefaultValue = defaultValue });
        }

        protected PropertyValue<T> CreateProperty<T>(PropertyDefinition definition)
        {
            PropertyValue<T> property = new PropertyValue<T>();
            Properties[definition.Key] = property;
            return property;
        }

        protected void Commit()
        {
            onCommit?.Invoke();
        }

        /// <summary>
        /// Settings live only in this in-memory dictionary and are lost when the process ends,
        /// whereas the SDK's SaveSetting keeps them across restarts.
        /// </summary>
        protected void SaveSetting(string key, object value)
        {
            _settings[key] = value;
        }

        protected object GetSetting(string key)
        {
            return _settings.TryGetValue(key, out object value) ? value : null;
        }

        public virtual void Connect()
        {
        }

        public virtual void Dispose()
        {
        }

        protected abstract IOperationResult DoCommand(string command, string[] parameters);

        protected abstract IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value);

        protected abstract IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value);

        protected abstract string GetUiDefinition(string uiFolderPath);

        public IOperationResult HostDoCommand(string command, string[] parameters)
        {
            return DoCommand(command, parameters);
        }

        public IOperationResult HostSetDriverPropertyValue<T>(string propertyKey, T value)
        {
            return SetDriverPropertyValue(propertyKey, value);
        }

        public string HostGetUiDefinition(string uiFolderPath)
        {
            return GetUiDefinition(uiFolderPath);
        }
    }
}
