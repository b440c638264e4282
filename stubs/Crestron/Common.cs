// Stand-in for the Crestron SDK's common types (Crestron.RAD.Common), holding only what src/ and the host stand-in call.
using System;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;

namespace Crestron.RAD.Common.Enums
{
    public enum UserAttributeType
    {
        HostAttribute,
        Label,
        Custom,
        URL
    }

    public enum UserAttributeRequiredForConnectionType
    {
        Always,
        NoActionRequired,
        OnlineForSetup
    }

    public enum UserAttributeDataType
    {
        Boolean,
        String,
        UShort
    }

    public enum DevicePropertyType
    {
        ReadOnly,
        CurrentState,
        StaticProperty,
        DynamicProperty
    }

    public enum OperationResultCode
    {
        Success,
        Error
    }
}

namespace Crestron.RAD.Common.Interfaces
{
    public interface IOperationResult
    {
        OperationResultCode Code { get; }
        string Message { get; }
    }

    public class OperationResult : IOperationResult
    {
        public OperationResult(OperationResultCode code, string message = "")
        {
            Code = code;
            Message = message;
        }

        public OperationResultCode Code { get; }
        public string Message { get; }
    }

    public interface ICloudConnected
    {
        void Initialize();
    }
}

namespace Crestron.RAD.Common.Interfaces.ExtensionDevice
{
    public interface IPropertyValue
    {
        object Value { get; set; }
    }

    public class PropertyValue<T> : IPropertyValue
    {
        public T Value { get; set; }

        object IPropertyValue.Value
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public class PropertyDefinition
    {
        public PropertyDefinition(string key, string name, DevicePropertyType type)
        {
            Key = key;
        }

        public string Key { get; }
    }
}

namespace Crestron.RAD.Common.Transports
{
    public interface ISerialTransport
    {
    }

    public class HttpTransport : ISerialTransport
    {
    }
}

namespace Crestron.RAD.Common.BasicDriver
{
    public class ValidatedRxData
    {
    }

    public abstract class ABaseDriverProtocol
    {
        /// <summary>
        /// The transport and id are ignored here, whereas the SDK's protocol base keeps the
        /// transport and sends the driver's commands through it.
        /// </summary>
        protected ABaseDriverProtocol(ISerialTransport transport, byte id)
        {
        }

        public bool IsConnected { get; protected set; }

        protected abstract void ConnectionChangedEvent(bool connection);

        protected abstract void ChooseDeconstructMethod(ValidatedRxData validatedData);

        public abstract void DataHandler(string rx);

        public abstract void SetUserAttribute(string attributeId, bool attributeValue);

        public abstract void SetUserAttribute(string attributeId, string attributeValue);

        public abstract void SetUserAttribute(string attributeId, ushort attributeValue);

        public virtual void Initialize(object driverData)
        {
        }
    }
}

namespace Crestron.RAD.Common.Attributes.Programming
{
    public enum OperationType
    {
        NormalPriority
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ProgrammableOperationAttribute : Attribute
    {
        public ProgrammableOperationAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Event)]
    public class ProgrammableEventAttribute : Attribute
    {
        public ProgrammableEventAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class DynamicAvailableValuesAttribute : Attribute
    {
        public DynamicAvailableValuesAttribute(string typeName, string methodName, OperationType type)
        {
            MethodName = methodName;
        }

        public string MethodName { get; }
    }
}
