// Stand-in for Crestron Home, the host: installs the extension, shows what it commits and passes on the installer's input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using SOLNOTEC.Extensions;

namespace CrestronHome
{
    public class Host
    {
        public Action<string> onOutput;

        public WattBoxExtension Extension { get; }

        private Dictionary<string, string> _committed { get; } = new Dictionary<string, string>();

        private object _lock { get; } = new object();

        public Host(Action<string> output)
        {
            onOutput = output;
            Extension = new WattBoxExtension();
            foreach (string key in Extension.Properties.Keys)
                _committed[key] = Extension.Properties[key].Value?.ToString();
            Extension.onCommit += handleCommit;
            foreach (EventInfo info in Extension.GetType().GetEvents())
            {
                string name = info.GetCustomAttribute<ProgrammableEventAttribute>()?.Name;
                if (name != null) info.AddEventHandler(Extension, new Action(() => print("event " + name)));
            }
        }

        public void Install(IDictionary<string, string> values)
        {
            Extension.Initialize();
            foreach (UserAttribute attribute in Extension.UserAttributes.Where(x => !string.IsNullOrEmpty(x.Id)))
            {
                bool given = values.TryGetValue(attribute.Id, out string value);
                if (!given) value = attribute.DefaultValue;
                print($"attribute {attribute.Id}={value}" + (given ? "" : " (default)"));
                switch (attribute.DataType)
                {
                    case UserAttributeDataType.Boolean: Extension.DeviceProtocol.SetUserAttribute(attribute.Id, bool.Parse(value)); break;
                    case UserAttributeDataType.UShort: Extension.DeviceProtocol.SetUserAttribute(attribute.Id, ushort.Parse(value)); break;
                    default: Extension.DeviceProtocol.SetUserAttribute(attribute.Id, value); break;
                }
            }
            Extension.Connect();
        }

        public string Value(string key)
        {
            lock (_lock)
                return _committed.TryGetValue(key, out string value) ? value : null;
        }

        public bool Execute(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            if (words[0] == "quit")
            {
                Extension.Dispose();
                return false;
            }
            if (words[0] == "ui" && words.Length > 1)
                print(Extension.HostGetUiDefinition(words[1]));
            else if (words[0] == "set" && words.Length > 2)
                report(words[1], Extension.HostSetDriverPropertyValue(words[1], words[2]));
            else if (line.Contains(':'))
                runOperation(line.Substring(0, line.IndexOf(':')).Trim(), line.Substring(line.IndexOf(':') + 1).Trim());
            else
                report(words[0], Extension.HostDoCommand(words[0], words.Skip(1).ToArray()));
            return true;
        }

        private void runOperation(string name, string outlet)
        {
            MethodInfo operation = Extension.GetType().GetMethods()
                .FirstOrDefault(x => x.GetCustomAttribute<ProgrammableOperationAttribute>()?.Name == name);
            if (operation == null)
            {
                print("no operation " + name);
                return;
            }
            string source = operation.GetParameters()[0].GetCustomAttribute<DynamicAvailableValuesAttribute>().MethodName;
            List<string> names = (List<string>)Extension.GetType()
                .GetMethod(source, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(Extension, null);
            if (names.Contains(outlet))
                operation.Invoke(Extension, new object[] { outlet });
            else
                print("outlets: " + string.Join(", ", names));
        }

        private void report(string command, IOperationResult result)
        {
            if (result.Code != OperationResultCode.Success) print($"{command}: {result.Code} {result.Message}");
        }

        private void handleCommit()
        {
            lock (_lock)
            {
                foreach (KeyValuePair<string, IPropertyValue> property in Extension.Properties)
                {
                    string value = property.Value.Value?.ToString();
                    if (_committed.TryGetValue(property.Key, out string last) && last == value) continue;
                    _committed[property.Key] = value;
                    print($"{property.Key}={value}");
                }
            }
        }

        private void print(string line)
        {
            lock (_lock)
                onOutput?.Invoke(line);
        }
    }
}
