using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using System;
using System.Collections.Generic;
using Crestron.RAD.Common.Attributes.Programming;
using System.Threading;

using SOLNOTEC.Device;

namespace SOLNOTEC.Extensions
{
    /// <summary>
    /// All the UI commands except selectNN, refresh and discard act on the one selected outlet,
    /// _currentOutlet. Property keys use two-digit outlet suffixes, so outlet 7 maps to L07, V07
    /// and I07.
    /// </summary>
    public class WattBoxExtension : SOLNOTECExtensionCloud
    {
        /// <summary>
        /// These three constants go to the base constructor in the order ei, en, et.
        /// </summary>
        private const string en = "WattBox";
        private const string ei = "wb";
        private const bool et = false;

        /// <summary>
        /// Help texts passed as the description argument of the user attributes registered in
        /// establishAttributes.
        /// </summary>
        const string cMode = "Indicates if the mode control is user enabled";
        const string cFilter = "Specifies which outlets are to be displayed.  If left blank all outlets will be displayed. To specify an outlet(s) comma seperate the outlet number (1,2)";
        const string cCycle = "Number of seconds to wait between turning plug off and turning plug on";
        const string cIP = "WattBox IP address";
        const string cUser = "WattBox Login Username";
        const string cPass = "WattBox Login Password.  If an SSH device, this will need to be changed at least once in order to enable SSH  logins.";

        /// <summary>
        /// This first instance lets members be read before Connect; SpinUp replaces it with a new
        /// instance and subscribes events only on that one.
        /// </summary>
        WattBoxDevice _device { get; set; } = new WattBoxDevice();
        /// <summary>
        /// Attributes are registered before properties. Any exception is passed to onException
        /// instead of leaving the constructor, so the object can exist with only part of its setup
        /// done.
        /// </summary>
        public WattBoxExtension() : base(ei, en, et)
        {
            try
            {
                onConsole("Constructor");
                establishAttributes();
                establishProperties();
            }
            catch (Exception ex)
            {
                onException("Constructor", ex);
            }
        }

        /// <summary>
        /// Registers the host attributes whose values come back later through onStrings, onBools
        /// and onUShorts under the same keys. The address and credential defaults are read from
        /// _fillIns, with an empty string passed as the fallback argument.
        /// </summary>
        void establishAttributes()
        {
            establishAttributesLicense("https://licensing.example/product/logic-and/");
            establishAttributesScreen(false, true);

            AddUserAttribute(UserAttributeType.HostAttribute, "enableMode", "Enable Mode",
                cMode, true, UserAttributeRequiredForConnectionType.Always, UserAttributeDataType.Boolean, "false");

            AddUserAttribute(UserAttributeType.HostAttribute, "filterOutlets", "Outlet(s) Display Filter",
                cFilter, true, UserAttributeRequiredForConnectionType.Always, UserAttributeDataType.String, "");

            // The default of 10 becomes _cycleSeconds, which is passed to setOutlet only for cycle
            // actions.
            AddUserAttribute(UserAttributeType.HostAttribute, "cycleSeconds", "Cycle Seconds",
                cCycle, true, UserAttributeRequiredForConnectionType.Always, UserAttributeDataType.UShort, "10");

            AddUserAttribute(UserAttributeType.HostAttribute, "ipAddress", "WattBox Address",
                cIP, true, UserAttributeRequiredForConnectionType.Always, UserAttributeDataType.String, _fillIns.getParameter("ip", ""));
            AddUserAttribute(UserAttributeType.HostAttribute, "username", "WattBox Username",
                cUser, true, UserAttributeRequiredForConnectionType.Always, UserAttributeDataType.String, _fillIns.getParameter("username",""));
            AddUserAttribute(UserAttributeType.HostAttribute, "password", "WattBox Password",
                cPass, true, UserAttributeRequiredForConnectionType.Always, UserAttributeDataType.String, _fillIns.getParameter("password",""));


            _onClick = false;
            _onlyTile = false;
        }
        /// <summary>
        /// Creates fixed slots for 18 outlets no matter how many the device reports; onUpdate fills
        /// only the first numOutlets of them.
        /// </summary>
        void establishProperties()
        {
            establishPropertiesMain();

            // i runs from 1 to 18, and {0:00} zero-pads it, so i = 3 gives I03, L03 and V03.
            // onUpdate writes the icon from getIcon into I, the outlet Name into L and the outlet
            // Display into V.
            for (int i = 1; i < 19; i++)
            {
                _properties[string.Format("I{0:00}", i)] = CreateProperty<string>(new PropertyDefinition(string.Format("I{0:00}", i), "", DevicePropertyType.ReadOnly));
                _properties[string.Format("L{0:00}", i)] = CreateProperty<string>(new PropertyDefinition(string.Format("L{0:00}", i), "", DevicePropertyType.ReadOnly));
                _properties[string.Format("V{0:00}", i)] = CreateProperty<bool>(new PropertyDefinition(string.Format("V{0:00}", i), "", DevicePropertyType.CurrentState));
            }
            _properties["RefreshIcon"] = CreateProperty<string>(new PropertyDefinition("RefreshIcon", "", DevicePropertyType.ReadOnly));
            // refv is cleared together with the V flags and mv in onClear.
            _properties["refv"] = CreateProperty<bool>(new PropertyDefinition("refv", "", DevicePropertyType.CurrentState));


            // Detail fields for the selected outlet, filled by handleOutletUpdate. Text written to
            // OutletName through SetDriverPropertyValue is held in _changedName until a save
            // command.
            _properties["OutletName"] = CreateProperty<string>(new PropertyDefinition("OutletName", "", DevicePropertyType.ReadOnly));
            _properties["OutletState"] = CreateProperty<string>(new PropertyDefinition("OutletState", "", DevicePropertyType.ReadOnly));
            _properties["OutletMode"] = CreateProperty<string>(new PropertyDefinition("OutletMode", "", DevicePropertyType.ReadOnly));

            // mv copies _enableMode each time an outlet is selected or refreshed.
            _properties["mv"] = CreateProperty<bool>(new PropertyDefinition("mv", "", DevicePropertyType.CurrentState));

            // Action flags for the selected outlet. handleStateChanged sets them from the outlet
            // mode, and handleCycleOn clears all four when a cycle starts.
            _properties["eon"] = CreateProperty<bool>(new PropertyDefinition("eon", "", DevicePropertyType.CurrentState));
            _properties["eoff"] = CreateProperty<bool>(new PropertyDefinition("eoff", "", DevicePropertyType.CurrentState));
            _properties["ecycle"] = CreateProperty<bool>(new PropertyDefinition("ecycle", "", DevicePropertyType.CurrentState));
            _properties["ereset"] = CreateProperty<bool>(new PropertyDefinition("ereset", "", DevicePropertyType.CurrentState));
        }

        /// <summary>
        /// Logs the command with its first parameter, or an empty string when there is none.
        /// Exceptions from the handlers are caught and reported, and the method still returns
        /// Success; only the license check returns an error.
        /// </summary>
        protected override IOperationResult DoCommand(string command, string[] parameters)
        {
            onConsole("DoCommand C:" + command + " P:" + (parameters.Length > 0 ? parameters[0] : ""));

            // The license check covers every command, including selects, refresh and discard.
            if (!_license.isLicensed) return new OperationResult(OperationResultCode.Error, "License Expired");

            try
            {
                switch (command)
                {
                    // selectNN makes outlet NN current and refreshes the detail properties. NN is
                    // used directly as the index into Outlets, the same numbering from 1 that
                    // onUpdate uses.
                    case "select01": handleOutletUpdate(1); break;
                    case "select02": handleOutletUpdate(2); break;
                    case "select03": handleOutletUpdate(3); break;
                    case "select04": handleOutletUpdate(4); break;
                    case "select05": handleOutletUpdate(5); break;
                    case "select06": handleOutletUpdate(6); break;
                    case "select07": handleOutletUpdate(7); break;
                    case "select08": handleOutletUpdate(8); break;
                    case "select09": handleOutletUpdate(9); break;
                    case "select10": handleOutletUpdate(10); break;
                    case "select11": handleOutletUpdate(11); break;
                    case "select12": handleOutletUpdate(12); break;
                    case "select13": handleOutletUpdate(13); break;
                    case "select14": handleOutletUpdate(14); break;
                    case "select15": handleOutletUpdate(15); break;
                    case "select16": handleOutletUpdate(16); break;
                    case "select17": handleOutletUpdate(17); break;
                    case "select18": handleOutletUpdate(18); break;

                    // refresh only asks the device to reload. New values reach the properties
                    // later through onUpdate, which is subscribed to the device's onUpdate in
                    // SpinUp.
                    case "refresh": _device.Refresh(); break;
                    // on and off also raise the matching programmable event for the current outlet
                    // right away, without waiting for the device to report the change.
                    case "on":
                        _device.setOutlet(_currentOutlet, eWattBoxAction.on, 0);
                        TriggerEvent(_currentOutlet, eWattBoxAction.on);
                        break;
                    case "off":
                        _device.setOutlet(_currentOutlet, eWattBoxAction.off, 0);
                        TriggerEvent(_currentOutlet, eWattBoxAction.off);
                        break;
                    // cycle passes the configured _cycleSeconds as its delay; every other action
                    // passes 0.
                    case "cycle": _device.setOutlet(_currentOutlet, eWattBoxAction.cycle, _cycleSeconds); break;
                    case "res": _device.setOutlet(_currentOutlet, eWattBoxAction.reset, 0); break;

                    // Mode commands only send the request to the device; this method does not
                    // update the detail properties or the action flags.
                    case "enable": _device.setState(_currentOutlet, eWattBoxMode.enabled); break;
                    case "disable": _device.setState(_currentOutlet, eWattBoxMode.disabled); break;
                    case "reset": _device.setState(_currentOutlet, eWattBoxMode.reset); break;

                    // save sends the text captured from OutletName and does nothing while that
                    // text is null or empty. _changedName is not cleared afterwards, and discard
                    // leaves it as it is.
                    case "save": if (!string.IsNullOrEmpty(_changedName)) _device.setName(_currentOutlet, _changedName); break;
                    case "discard": break;
                }
            }
            catch (Exception ex)
            {
                onException("DoCommand", ex);
            }
            return new OperationResult(OperationResultCode.Success);
        }
        /// <summary>
        /// Last text written to OutletName through SetDriverPropertyValue; it stays null until the
        /// first edit.
        /// </summary>
        string _changedName { get; set; }
        /// <summary>
        /// Only the OutletName key has an effect; every key returns Success.
        /// </summary>
        protected override IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value)
        {
            switch (propertyKey)
            {
                case "OutletName": _changedName=value.ToString(); break;
            }
            return new OperationResult(OperationResultCode.Success);
        }
        /// <summary>
        /// Supplies the choice list for the DynamicAvailableValues attributes on the four
        /// programmable operations, which name this class and this method.
        /// </summary>
        List<string> Names()
        {
            return _device.Names;
        }

        /// <summary>
        /// Finds the outlet by name, ignoring case, and takes the first match. An unknown name
        /// returns without effect, as does an outlet whose mode is not enabled. The position found
        /// by FindIndex is passed to setOutlet as the outlet number.
        /// </summary>
        [ProgrammableOperation("Outlet On")]
        public void ShowerTurnOn([DynamicAvailableValues("WattBoxExtension", "Names", OperationType.NormalPriority)] string outlet)
        {
            int index = _device.Outlets.FindIndex(x => string.Equals(x.Name, outlet, System.StringComparison.OrdinalIgnoreCase));
            if (index < 0) return;
            if (_device.Outlets[index].Mode != eWattBoxMode.enabled) return;
            _device.setOutlet(index, eWattBoxAction.on, 0);
        }

        /// <summary>
        /// Same name lookup and enabled check as the on operation, with the off action.
        /// </summary>
        [ProgrammableOperation("Outlet Off")]
        public void ShowerTurnOff([DynamicAvailableValues("WattBoxExtension", "Names", OperationType.NormalPriority)] string outlet)
        {
            int index = _device.Outlets.FindIndex(x => string.Equals(x.Name, outlet, System.StringComparison.OrdinalIgnoreCase));
            if (index < 0) return;
            if (_device.Outlets[index].Mode != eWattBoxMode.enabled) return;
            _device.setOutlet(index, eWattBoxAction.off, 0);
        }

        /// <summary>
        /// Same lookup and enabled check as on and off, using the configured _cycleSeconds as the
        /// delay.
        /// </summary>
        [ProgrammableOperation("Outlet Cycle")]
        public void ShowerTurnCycle([DynamicAvailableValues("WattBoxExtension", "Names", OperationType.NormalPriority)] string outlet)
        {
            int index = _device.Outlets.FindIndex(x => string.Equals(x.Name, outlet, System.StringComparison.OrdinalIgnoreCase));
            if (index < 0) return;
            if (_device.Outlets[index].Mode != eWattBoxMode.enabled) return;
            _device.setOutlet(index, eWattBoxAction.cycle, _cycleSeconds);
        }

        /// <summary>
        /// Unlike the other three operations, reset has no enabled check, so it runs for an outlet
        /// in any mode.
        /// </summary>
        [ProgrammableOperation("Outlet Reset")]
        public void ShowerTurnReset([DynamicAvailableValues("WattBoxExtension", "Names", OperationType.NormalPriority)] string outlet)
        {
            int index = _device.Outlets.FindIndex(x => string.Equals(x.Name, outlet, System.StringComparison.OrdinalIgnoreCase));
            if (index < 0) return;
            _device.setOutlet(index, eWattBoxAction.reset, 0);
        }

        /// <summary>
        /// Raises the programmable event for outlets 1 to 18 and the given action. Outlet numbers
        /// outside that range, and actions other than on and off such as cycle and reset, raise
        /// nothing. Each event is null-checked, so an event with no subscribers is skipped.
        /// </summary>
        void TriggerEvent(int outlet, eWattBoxAction action)
        {
            switch (action)
            {
                case eWattBoxAction.on:
                    switch (outlet)
                    {
                        case  1: if (EOutlet1On != null) EOutlet1On(); break;
                        case  2: if (EOutlet2On != null) EOutlet2On(); break;
                        case  3: if (EOutlet3On != null) EOutlet3On(); break;
                        case  4: if (EOutlet4On != null) EOutlet4On(); break;
                        case  5: if (EOutlet5On != null) EOutlet5On(); break;
                        case  6: if (EOutlet6On != null) EOutlet6On(); break;
                        case  7: if (EOutlet7On != null) EOutlet7On(); break;
                        case  8: if (EOutlet8On != null) EOutlet8On(); break;
                        case  9: if (EOutlet9On != null) EOutlet9On(); break;
                        case 10: if (EOutlet10On != null) EOutlet10On(); break;
                        case 11: if (EOutlet11On != null) EOutlet11On(); break;
                        case 12: if (EOutlet12On != null) EOutlet12On(); break;
                        case 13: if (EOutlet13On != null) EOutlet13On(); break;
                        case 14: if (EOutlet14On != null) EOutlet14On(); break;
                        case 15: if (EOutlet15On != null) EOutlet15On(); break;
                        case 16: if (EOutlet16On != null) EOutlet16On(); break;
                        case 17: if (EOutlet17On != null) EOutlet17On(); break;
                        case 18: if (EOutlet18On != null) EOutlet18On(); break;
                    }
                    break;
                case eWattBoxAction.off:
                    switch (outlet)
                    {
                        case 1: if (EOutlet1Off != null) EOutlet1Off(); break;
                        case 2: if (EOutlet2Off != null) EOutlet2Off(); break;
                        case 3: if (EOutlet3Off != null) EOutlet3Off(); break;
                        case 4: if (EOutlet4Off != null) EOutlet4Off(); break;
                        case 5: if (EOutlet5Off != null) EOutlet5Off(); break;
                        case 6: if (EOutlet6Off != null) EOutlet6Off(); break;
                        case 7: if (EOutlet7Off != null) EOutlet7Off(); break;
                        case 8: if (EOutlet8Off != null) EOutlet8Off(); break;
                        case 9: if (EOutlet9Off != null) EOutlet9Off(); break;
                        case 10: if (EOutlet10Off != null) EOutlet10Off(); break;
                        case 11: if (EOutlet11Off != null) EOutlet11Off(); break;
                        case 12: if (EOutlet12Off != null) EOutlet12Off(); break;
                        case 13: if (EOutlet13Off != null) EOutlet13Off(); break;
                        case 14: if (EOutlet14Off != null) EOutlet14Off(); break;
                        case 15: if (EOutlet15Off != null) EOutlet15Off(); break;
                        case 16: if (EOutlet16Off != null) EOutlet16Off(); break;
                        case 17: if (EOutlet17Off != null) EOutlet17Off(); break;
                        case 18: if (EOutlet18Off != null) EOutlet18Off(); break;
                    }
                    break;
            }
        }
        /// <summary>
        /// Thirty-six events, one on and one off for each of the 18 outlets. In this class they are
        /// raised only through TriggerEvent.
        /// </summary>
        [ProgrammableEvent("Outlet 1 Turned On")]        public event Action EOutlet1On;
        [ProgrammableEvent("Outlet 1 Turned Off")]       public event Action EOutlet1Off;
        [ProgrammableEvent("Outlet 2 Turned On")]        public event Action EOutlet2On;
        [ProgrammableEvent("Outlet 2 Turned Off")]       public event Action EOutlet2Off;
        [ProgrammableEvent("Outlet 3 Turned On")]        public event Action EOutlet3On;
        [ProgrammableEvent("Outlet 3 Turned Off")]       public event Action EOutlet3Off;
        [ProgrammableEvent("Outlet 4 Turned On")]        public event Action EOutlet4On;
        [ProgrammableEvent("Outlet 4 Turned Off")]       public event Action EOutlet4Off;
        [ProgrammableEvent("Outlet 5 Turned On")]        public event Action EOutlet5On;
        [ProgrammableEvent("Outlet 5 Turned Off")]       public event Action EOutlet5Off;
        [ProgrammableEvent("Outlet 6 Turned On")]        public event Action EOutlet6On;
        [ProgrammableEvent("Outlet 6 Turned Off")]       public event Action EOutlet6Off;
        [ProgrammableEvent("Outlet 7 Turned On")]        public event Action EOutlet7On;
        [ProgrammableEvent("Outlet 7 Turned Off")]       public event Action EOutlet7Off;
        [ProgrammableEvent("Outlet 8 Turned On")]        public event Action EOutlet8On;
        [ProgrammableEvent("Outlet 8 Turned Off")]       public event Action EOutlet8Off;
        [ProgrammableEvent("Outlet 9 Turned On")]        public event Action EOutlet9On;
        [ProgrammableEvent("Outlet 9 Turned Off")]       public event Action EOutlet9Off;
        [ProgrammableEvent("Outlet 10 Turned On")]       public event Action EOutlet10On;
        [ProgrammableEvent("Outlet 10 Turned Off")]      public event Action EOutlet10Off;
        [ProgrammableEvent("Outlet 11 Turned On")]       public event Action EOutlet11On;
        [ProgrammableEvent("Outlet 11 Turned Off")]      public event Action EOutlet11Off;
        [ProgrammableEvent("Outlet 12 Turned On")]       public event Action EOutlet12On;
        [ProgrammableEvent("Outlet 12 Turned Off")]      public event Action EOutlet12Off;
        [ProgrammableEvent("Outlet 13 Turned On")]       public event Action EOutlet13On;
        [ProgrammableEvent("Outlet 13 Turned Off")]      public event Action EOutlet13Off;
        [ProgrammableEvent("Outlet 14 Turned On")]       public event Action EOutlet14On;
        [ProgrammableEvent("Outlet 14 Turned Off")]      public event Action EOutlet14Off;
        [ProgrammableEvent("Outlet 15 Turned On")]       public event Action EOutlet15On;
        [ProgrammableEvent("Outlet 15 Turned Off")]      public event Action EOutlet15Off;
        [ProgrammableEvent("Outlet 16 Turned On")]       public event Action EOutlet16On;
        [ProgrammableEvent("Outlet 16 Turned Off")]      public event Action EOutlet16Off;
        [ProgrammableEvent("Outlet 17 Turned On")]       public event Action EOutlet17On;
        [ProgrammableEvent("Outlet 17 Turned Off")]      public event Action EOutlet17Off;
        [ProgrammableEvent("Outlet 18 Turned On")]       public event Action EOutlet18On;
        [ProgrammableEvent("Outlet 18 Turned Off")]      public event Action EOutlet18Off;

        /// <summary>
        /// Connection settings taken from the attribute values. SpinUp reads them only when it
        /// runs, so later changes are picked up on the next Connect.
        /// </summary>
        string _ipAddress { get; set; }
        string _username { get; set; }
        string _password { get; set; }

        /// <summary>
        /// Comma-separated outlet numbers such as "1,2", handed to the device as its Filter before
        /// it connects.
        /// </summary>
        string _filterOutlets { get; set; }

        /// <summary>
        /// The base handler runs first. Then the keys registered in establishAttributes are copied
        /// into fields, and any other key is left to the base.
        /// </summary>
        protected override void onStrings(string key, string value)
        {
            base.onStrings(key, value);
            switch (key)
            {
                case "ipAddress": _ipAddress = value; break;
                case "username": _username = value; break;
                case "password": _password = value; break;
                case "filterOutlets": _filterOutlets = value; break;
            }
        }

        /// <summary>
        /// SpinUp clears this after connecting to a non-SSH device, which overrides the user's
        /// setting.
        /// </summary>
        bool _enableMode { get; set; }

        protected override void onBools(string key, bool value)
        {
            base.onBools(key, value);
            switch (key)
            {
                case "enableMode" : _enableMode = value; break;
            }
        }
        /// <summary>
        /// Stays 0 until onUShorts delivers cycleSeconds.
        /// </summary>
        ushort _cycleSeconds { get; set; }
        protected override void onUShorts(string key, ushort value)
        {
            base.onUShorts(key, value);
            switch (key)
            {
                case "cycleSeconds" : _cycleSeconds = value; break;
            }
        }



        /// <summary>
        /// Marks the extension as connected and links the license before the device is contacted.
        /// The device connection runs on its own thread, so this call returns without waiting for
        /// the network.
        /// </summary>
        public override void Connect()
        {
            onConsole("Connect");
            try
            {
                Connected = true;
                _license.Link(_licenseKey);
                Thread t = new Thread(SpinUp);
                t.Start();
            }
            catch (Exception ex)
            {
                onException("Connect", ex);
            }
        }

        /// <summary>
        /// Events are subscribed and the filter is set before Connect, so any callback raised
        /// during the connection reaches these handlers. The SSH check runs after Connect returns
        /// and turns mode control off for a non-SSH device.
        /// </summary>
        void SpinUp()
        {
            _device = new WattBoxDevice();
            _device.onBegin += onBegin;
            _device.onEnd += onEnd;
            _device.onUpdate += onUpdate;
            _device.onConsole += onConsole;
            _device.onException += onException;
            _device.onOutletChanged += handleOutletUpdate;
            _device.onConnectionError += handleConnectionError;
            _device.onInvalidLogin += handleInvalidLogin;
            _device.onInvalidIPAddress += handleInvalidIPAddress;
            _device.onCycleOn += handleCycleOn;
            _device.onCycleOff += handleCycleOff;

            _device.Filter = _filterOutlets;
            _device.Connect(_ipAddress, _username, _password);
            if (!_device.IsSSH)
                _enableMode = false;
        }
        /// <summary>
        /// Each of the three connection failures calls onError with its own key starting with ^,
        /// the red button icon and true.
        /// </summary>
        void handleInvalidLogin()
        {
            onError("^InvalidLogin", "icRemoteButtonRed", true);
        }
        void handleInvalidIPAddress()
        {
            onError("^InvalidIPAddress", "icRemoteButtonRed", true);
        }
        void handleConnectionError()
        {
            onError("^ConnectionError", "icRemoteButtonRed", true);
        }

        /// <summary>
        /// Clears all 18 V flags plus refv and mv. Labels, icons and the action flags keep their
        /// last values, and this method does not call Commit.
        /// </summary>
        protected override void onClear(string message)
        {
            for (int i = 1; i < 19; i++)
                _properties[string.Format("V{0:00}", i)].Value = false;
            _properties["refv"].Value = false;
            _properties["mv"].Value = false;
        }

        /// <summary>
        /// Sets _cycling so handleStateChanged leaves the four action flags cleared for the whole
        /// cycle, even if outlet updates arrive meanwhile.
        /// </summary>
        void handleCycleOn(int outlet)
        {
            _cycling = true;
            _properties["eon"].Value = false;
            _properties["eoff"].Value = false;
            _properties["ecycle"].Value = false;
            _properties["ereset"].Value = false;

            Commit();
        }

        /// <summary>
        /// _cycling must be cleared before handleStateChanged runs; in the other order that call
        /// would return early and the action flags would stay cleared.
        /// </summary>
        void handleCycleOff(int outlet)
        {
            _cycling = false;
            handleStateChanged(outlet);
            Commit();
        }

        /// <summary>
        /// Does nothing while the base reports an error or is initializing. Otherwise it shows the
        /// device model on the main tile and refreshes label, flag and icon for each reported
        /// outlet. For an outlet marked Changed it raises the on or off event from Powered and
        /// refreshes the detail fields if that outlet is selected. A single Commit then publishes
        /// the results.
        /// </summary>
        protected override void onUpdate()
        {
            try
            {
                onConsole(string.Format("onUpdate {0}:{1}", _initializing, _hasError));
                if (_hasError||_initializing) return;

                _properties["mainIcon"].Value = "icPower";
                _properties["mainStatus"].Value = _device.Model;
                // The bound numOutlets+1 makes i run from 1 to numOutlets inclusive. With 12
                // outlets, keys 01 through 12 are filled and 13 to 18 keep their values.
                for (int i = 1; i < _device.numOutlets+1; i++)
                {
                    onConsole(string.Format("{0:00}:{1}:{2}", i, _device.Outlets[i].Name, _device.Outlets[i].Display));


                    _properties[string.Format("L{0:00}", i)].Value = _device.Outlets[i].Name;
                    _properties[string.Format("V{0:00}", i)].Value = _device.Outlets[i].Display;
                    _properties[string.Format("I{0:00}", i)].Value = getIcon(i);
                    if (_device.Outlets[i].Changed)
                    {
                        TriggerEvent(i, _device.Outlets[i].Powered ? eWattBoxAction.on : eWattBoxAction.off);

                        if (i == _currentOutlet)
                            handleOutletUpdate(i);
                        // Changed is reset after it is handled, so the next update does not raise
                        // the same event again.
                        _device.Outlets[i].Changed = false;
                    }
                }

                Commit();
            }
            catch (Exception ex)
            {
                onException("onUpdate", ex);
            }
        }

        /// <summary>
        /// Starts at 0 until a select command or a device outlet change sets it.
        /// </summary>
        int _currentOutlet { get; set; }

        bool _cycling { get; set; }

        /// <summary>
        /// Called both by the selectNN commands and by the device's onOutletChanged event, so a
        /// change reported by the device also moves the selection to that outlet. OutletState joins
        /// mode and status with a space: an enabled powered outlet shows "ENABLED ON", and a
        /// disabled one shows "DISABLED " with a trailing space.
        /// </summary>
        void handleOutletUpdate(int outlet)
        {
            _currentOutlet = outlet;
            _properties["OutletName"].Value = _device.Outlets[outlet].Name;
            _properties["OutletState"].Value = getMode(outlet) + " " + getStatus(outlet);
            _properties["mv"].Value = _enableMode;

            handleStateChanged(outlet);
            Commit();
        }
        /// <summary>
        /// Returns at once while a cycle runs. enabled turns all four flags on, disabled turns them
        /// all off, and reset leaves only ereset on; any other mode leaves the flags as they are.
        /// It does not call Commit, so its callers do.
        /// </summary>
        void handleStateChanged(int outlet)
        {
            if (_cycling)
                return;
            switch (_device.Outlets[outlet].Mode)
            {
                case eWattBoxMode.enabled:
                    _properties["eon"].Value = true;
                    _properties["eoff"].Value = true;
                    _properties["ecycle"].Value = true;
                    _properties["ereset"].Value = true;
                    break;
                case eWattBoxMode.disabled:
                    _properties["eon"].Value = false;
                    _properties["eoff"].Value = false;
                    _properties["ecycle"].Value = false;
                    _properties["ereset"].Value = false;
                    break;
                case eWattBoxMode.reset:
                    _properties["eon"].Value = false;
                    _properties["eoff"].Value = false;
                    _properties["ecycle"].Value = false;
                    _properties["ereset"].Value = true;
                    break;
            }
        }

        /// <summary>
        /// Enabled outlets show green when powered and the security icon when not; disabled shows
        /// yellow, reset blue, and any other mode a spinner.
        /// </summary>
        string getIcon(int outlet)
        {
            switch (_device.Outlets[outlet].Mode)
            {
                case eWattBoxMode.enabled:
                    return (_device.Outlets[outlet].Powered ? "icRemoteButtonGreen" : "icGenericSecurity");
                case eWattBoxMode.disabled:
                    return "icRemoteButtonYellow";
                case eWattBoxMode.reset:
                    return "icRemoteButtonBlue";
            }
            return "icSpinner";
        }
        /// <summary>
        /// Power status applies only to enabled outlets; every other mode gives an empty string.
        /// </summary>
        string getStatus(int outlet)
        {
            switch (_device.Outlets[outlet].Mode)
            {
                case eWattBoxMode.enabled:
                    return (_device.Outlets[outlet].Powered ? "ON" : "OFF");
            }
            return "";
        }

        /// <summary>
        /// Upper-case mode label for OutletState; an unknown mode gives an empty string.
        /// </summary>
        string getMode(int outlet)
        {
            switch (_device.Outlets[outlet].Mode)
            {
                case eWattBoxMode.enabled:
                    return "ENABLED";
                case eWattBoxMode.disabled:
                    return "DISABLED";
                case eWattBoxMode.reset:
                    return "RESET";
            }
            return "";
        }
    }
}
