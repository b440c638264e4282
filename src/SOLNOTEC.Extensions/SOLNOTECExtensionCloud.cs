/*
 * Base class for cloud-connected Crestron extension devices. A subclass constructor passes an id,
 * name and testing flag, which wires the license callbacks; the subclass then calls the establish
 * methods to register user attributes and tile properties. Initialize installs an HTTP transport
 * and a Protocol whose SetUserAttribute overloads route each attribute value into onStrings,
 * onBools or onUShorts. Tile state lives in _properties, driven by onError, onBegin and onEnd;
 * license callbacks reach onLicensed or onLicenseExpired only after onEnd has set _isInitialized.
 * Commands and property writes return an error result while the license reports unlicensed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.SimplSharp;

using SOLNOTEC.License;
using SOLNOTEC.Support;

namespace SOLNOTEC.Extensions
{
	/// <summary>
	/// Instances come only from subclasses, since the sole constructor is protected.
	/// </summary>
	public class SOLNOTECExtensionCloud : AExtensionDevice, ICloudConnected
	{
		#region Attribute strings for clear text

		/// <summary>
		/// Help text for the label that establishAttributesLicense adds; the label's value is that
		/// method's url argument.
		/// </summary>
		private const String cObtain = "Clicking the link, on the right, takes you to SOLNOTEC.net where license keys can be obtained.  A purchased license key is required to be entered into the License Manager extension for each installed SOLNOTEC extension/driver to authorize functioning past 2 hours.  For testing purposes, all extensions/drivers function 100% for two hours without the need for a license key.  Should additional time be needed, a simple reboot will extend the testing time for an additional 2 hours.\r\rThe License Manager must be installed along with this extension/driver.  The License Manager can be found at Drivers->License Manager->Example Automation Co->License Manager. \r\rSOLNOTEC does offer a site license that simplifies budgeting and license key management.  Once a site license is installed, the current catalog, as well as any future additions are automatically licensed.  No additional license keys are required.";

		private const String cLicense = "A purchased license key must be obtained by clicking the above link and entered here. The extension will function 100% without a license key for 2 hours.";

		private const String cManager = "This extension requires the SOLNOTEC License Manager to also be installed.\r\rThe License Manager extension can be installed within Crestron Home by going to: \r\rDrivers->License Manager->Example Automation Co->License Manager.\r\rOnly one copy of the License Manager needs to be installed per client site.\r\rThe License Manager does not require an additional license to be purchased.";

		private const String cClick = "If checked, pressing the room tile will toggle the state.  If unchecked, an additional page would  be displayed with discreet buttons to set state by pressing the \"...\" in the upper right handle corner.";

		private const String cFeedback = "If checked, feedback shown on the Tile would only come from the feedback Actions.  If unchecked, feedback displayed would be based on the last button pushed or sequence option executed.";

		private const String cTile = "If checked, only the Tile would be displayed in the room or home page.  If unchecked, there would be an additional page(s) of control.  The additional controls would be reached by presing the \"...\" in the upper right handle corner of the Tile.";

		private const String cPin = "Enter initial numeric PIN code.  Leave blank to disable PIN.";

		#endregion

		#region Base Data

		protected bool _isEnabled { get; set; }

		/// <summary>
		/// Display name that prefixes every console and exception line.
		/// </summary>
		protected String _en { get; set; }

		/// <summary>
		/// The id passed to the constructor, which is also handed to the license through setID.
		/// </summary>
		protected String _ei { get; set; }

		/// <summary>
		/// Keyed by property id. establishPropertiesMain must run before onError, because onError
		/// casts the "mainIcon", "secIcon" and "mainStatus" entries and the indexer throws when a
		/// key is absent.
		/// </summary>
		protected readonly Dictionary<String, IPropertyValue> _properties = new Dictionary<String, IPropertyValue>();

		#endregion

		#region Licensing Data

		/// <summary>
		/// Field initializers run before the constructor body, so this object already exists when
		/// setID and establishLicense use it.
		/// </summary>
		protected LicenseKey _license { get; set; } = new LicenseKey(Assembly.GetExecutingAssembly(), 60);

		#endregion

		#region Messages

		protected FillIns _fillIns { get; set; } = new FillIns(Assembly.GetExecutingAssembly(), "");

		#endregion

		#region Debugging

		protected bool _isInitialized { get; set; } = false;

		protected bool _isDebugging { get; set; } = false;

		protected bool _isTesting { get; set; } = false;

		/// <summary>
		/// Prints only while _isDebugging is set; that flag is recomputed from the testing flag and
		/// the license's debugging and testing flags.
		/// </summary>
		protected void onConsole(String line)
		{
			if (this._isDebugging)
			{
				CrestronConsole.PrintLine(this._en + " " + line);
			}
		}

		/// <summary>
		/// Prints even when debugging is off, and also writes the exception to the Crestron error
		/// log.
		/// </summary>
		protected void onException(String area, Exception ex)
		{
			CrestronConsole.PrintLine("******** EXCEPTION " + this._en + " " + area + " : " + ex.Message);
			CrestronConsole.PrintLine("******** EXCEPTION " + this._en + " " + area + " : " + ex.StackTrace);
			ErrorLog.Exception(this._en + " " + area, ex);
		}

		/// <summary>
		/// If an error is already latched, onError leaves the tile as it is, so only the log entry
		/// is added.
		/// </summary>
		protected void onErrorLog(String message)
		{
			ErrorLog.Error(message);
			this.onError("Check Error Log", "icRemoteButtonRed");
		}

		#endregion

		#region Errors

		/// <summary>
		/// Latches the first error. While it is true, onError returns early, until onEnd(true)
		/// clears it.
		/// </summary>
		protected Boolean _hasError { get; set; }

		/// <summary>
		/// Passing hasError false shows the message without latching. For example, onBegin shows
		/// "Initializing" with icSpinner, and a later onError("^LicenseExpired") still replaces it
		/// because _hasError stayed false.
		/// </summary>
		protected virtual void onError(String message, String icon = "icRemoteButtonRed", Boolean hasError = true)
		{
			this.onConsole($"onError {message}:{icon}:{hasError}");

			if (this._hasError)
			{
				return;
			}
			else
			{
				this._hasError = hasError;

				((PropertyValue<String>)this._properties["mainIcon"]).Value = icon;
				((PropertyValue<String>)this._properties["secIcon"]).Value = String.Empty;
				((PropertyValue<String>)this._properties["mainStatus"]).Value = message;

				// Lets subclasses react to the message before Commit pushes the tile values.
				this.onClear(message);

				this.Commit();
			}
		}

		protected virtual void onClear()
		{
			this.onClear(String.Empty);
		}

		protected virtual void onClear(String message)
		{
			this.onConsole($"onClear");
		}

		#endregion

		#region Boolean Attributes

		protected Boolean _initializing { get; set; } = false;

		#endregion

		#region Methods

		/// <summary>
		/// The name and debug flag are set before establishLicense, so its console line prints
		/// under the right name in testing mode.
		/// </summary>
		protected SOLNOTECExtensionCloud(String id, String name, Boolean testing)
		{
			this._isTesting = testing;
			this._isDebugging = testing;

			this._ei = id;
			this._en = name;

			// The license gets the id before any callbacks are attached.
			this._license.setID(id);

			this.establishLicense();
		}

		#endregion

		#region License Checking and Processing

		/// <summary>
		/// Subscribes to the license's callbacks. Debugging is on if any of the three testing or
		/// debugging flags is set, and subclasses learn this through onDebugStateChanged.
		/// </summary>
		private void establishLicense()
		{
			this.onConsole("establishLicense");

			this._license.onConsole += this.onConsole;

			this._license.onException += this.onException;

			this._license.onLicensed += this.onLicense;

			this._license.onDebugging += this.onDebugging;

			this._license.onCommand += this.onCommand;

			this._license.onDispose += this.onDispose;

			this._isDebugging = this._isTesting || this._license.isDebugging || this._license.isTesting;

			this.onDebugStateChanged(this._isDebugging);
		}

		/// <summary>
		/// Runs when the license signals disposal. Each assignment replaces the whole delegate, so
		/// every handler on that field is dropped, not just this object's.
		/// </summary>
		private void onDispose()
		{
			this.onConsole("onDispose");

			this._license.onConsole = null;

			this._license.onLicensed = null;

			this._license.onDebugging = null;

			this._license.onCommand = null;

			this._license.onDispose = null;
		}

		/// <summary>
		/// License changes that arrive before onEnd has run are ignored, so the tile shows license
		/// state only once initialization is complete.
		/// </summary>
		private void onLicense()
		{
			this.onConsole($"onLicense {this._license.isLicensed}:{this._isInitialized}:{this._hasError}");

			if (!this._isInitialized)
			{
				return;
			}

			if (this._license.isLicensed)
			{
				this.onLicensed();
			}
			else
			{
				this.onLicenseExpired();
			}
		}

		/// <summary>
		/// onEnd(true) clears any latched error and then refreshes the tile.
		/// </summary>
		protected virtual void onLicensed()
		{
			this.onEnd(true);
		}

		/// <summary>
		/// Latches the expired status; if another error is already latched, the tile keeps that
		/// one.
		/// </summary>
		protected virtual void onLicenseExpired()
		{
			this.onError("^LicenseExpired");
		}

		protected virtual void onDebugging()
		{
			this.onConsole($"onDebugging {this._license.isDebugging}");

			this._isDebugging = this._isTesting || this._license.isDebugging || this._license.isTesting;

			this.onDebugStateChanged(this._isDebugging);
		}

		/// <summary>
		/// Empty hooks for subclasses to override.
		/// </summary>
		protected virtual void onDebugStateChanged(Boolean state)
		{ }

		protected virtual void onCommand(String command)
		{ }

		#endregion

		#region Attributes Licensing

		/// <summary>
		/// Adds three attributes: a label whose value is url, a free-text licenseKey field, and a
		/// licenseManager URL entry. Only the licenseManager entry is marked OnlineForSetup.
		/// </summary>
		protected void establishAttributesLicense(String url = "https://solnotec.net/")
		{
			this.AddUserAttribute(
				UserAttributeType.Label,
				"",
				"Obtain License Key",
				cObtain,
				true,
				UserAttributeRequiredForConnectionType.NoActionRequired,
				UserAttributeDataType.String,
				url,
				"SOLNOTEC.net");

			this.AddUserAttribute(
				UserAttributeType.Custom,
				"licenseKey",
				"Enter License Key",
				cLicense,
				true,
				UserAttributeRequiredForConnectionType.NoActionRequired,
				UserAttributeDataType.String,
				"");

			this.AddUserAttribute(
				UserAttributeType.URL,
				"licenseManager",
				"SOLNOTEC License Manager",
				cManager,
				true,
				UserAttributeRequiredForConnectionType.OnlineForSetup,
				UserAttributeDataType.String,
				"");
		}

		#endregion

		#region Attributes Screen

		/// <summary>
		/// The bool arguments become the lower-case strings "true" or "false" used as defaults.
		/// </summary>
		protected void establishAttributesScreen(bool home = false, bool room = true)
		{
			this.AddUserAttribute(
				UserAttributeType.Custom,
				"onHome",
				"Show in Home Screen",
				"Checked to show on Home screen",
				true,
				UserAttributeRequiredForConnectionType.NoActionRequired,
				UserAttributeDataType.Boolean,
				home ? "true" : "false");

			this.AddUserAttribute(
				UserAttributeType.Custom,
				"onRoom",
				"Show on Room Screen",
				"Checked to show in Room screen",
				true,
				UserAttributeRequiredForConnectionType.NoActionRequired,
				UserAttributeDataType.Boolean,
				room ? "true" : "false");
		}

		#endregion

		#region Attributes Modes

		/// <summary>
		/// onBools copies the configured value into _onClick, which GetUiDefinition then reads.
		/// </summary>
		protected void establishAttributesClick(bool click = true)
		{
			this.AddUserAttribute(
				UserAttributeType.Custom,
				"onClick",
				"Tile Clickable",
				cClick,
				true,
				UserAttributeRequiredForConnectionType.NoActionRequired,
				UserAttributeDataType.Boolean,
				click ? "true" : "false");
		}
		/// <summary>
		/// Registers onlyFeedback, which onBools stores in _onlyFeedback.
		/// </summary>
		protected void establishAttributesFeedback(bool click = false)
		{
			this.AddUserAttribute(
				UserAttributeType.Custom,
				"onlyFeedback",
				"Only Display Feedback",
				cFeedback,
				true,
				UserAttributeRequiredForConnectionType.NoActionRequired,
				UserAttributeDataType.Boolean,
				click ? "true" : "false");
		}
		/// <summary>
		/// Registers onlyTile; GetUiDefinition uses it to strip the page navigation.
		/// </summary>
		protected void establishAttributesTileOnly(bool click = false)
		{
			this.AddUserAttribute(
				UserAttributeType.Custom,
				"onlyTile",
				"Only Display Tile",
				cTile,
				true,
				UserAttributeRequiredForConnectionType.NoActionRequired,
				UserAttributeDataType.Boolean,
				click ? "true" : "false");
		}

		#endregion

		#region Properties

		/// <summary>
		/// Creates the icon, title, status and controls properties that onError and subclasses
		/// write; this must happen before any onError call.
		/// </summary>
		protected void establishPropertiesMain()
		{
			this._properties["mainIcon"] = this.CreateProperty<String>(new PropertyDefinition("mainIcon", String.Empty, DevicePropertyType.StaticProperty));
			this._properties["secIcon"] = this.CreateProperty<String>(new PropertyDefinition("secIcon", String.Empty, DevicePropertyType.StaticProperty));

			this._properties["mainTitle"] = this.CreateProperty<String>(new PropertyDefinition("mainTitle", String.Empty, DevicePropertyType.StaticProperty));
			this._properties["mainStatus"] = this.CreateProperty<String>(new PropertyDefinition("mainStatus", String.Empty, DevicePropertyType.StaticProperty));

			this._properties["controls"] = this.CreateProperty<Boolean>(new PropertyDefinition("controls", String.Empty, DevicePropertyType.DynamicProperty));
		}

		#endregion

		#region Commands

		/// <summary>
		/// Logs the first parameter only when one exists. Returns Error "License Expired" while
		/// unlicensed and Success otherwise; subclasses add the real handling.
		/// </summary>
		protected override IOperationResult DoCommand(String command, String[] parameters)
		{
			this.onConsole($"DoCommand C:{command} P:{(parameters.Length > 0 ? parameters[0] : String.Empty)}");

			if (!this._license.isLicensed) return new OperationResult(OperationResultCode.Error, "License Expired");

			return new OperationResult(OperationResultCode.Success);
		}

		#endregion

		#region SetDriverPropertyValue

		/// <summary>
		/// Applies the same license gate as DoCommand; the value itself is not stored here.
		/// </summary>
		protected override IOperationResult SetDriverPropertyValue<T>(String propertyKey, T value)
		{
			this.onConsole($"SDPV {propertyKey}:{value}");

			if (!this._license.isLicensed) return new OperationResult(OperationResultCode.Error, "License Expired");

			return new OperationResult(OperationResultCode.Success);
		}

		protected override IOperationResult SetDriverPropertyValue<T>(String objectId, String propertyKey, T value)
		{
			this.onConsole($"SDPV Object {propertyKey}:{value}");

			if (!this._license.isLicensed) return new OperationResult(OperationResultCode.Error, "License Expired");

			return new OperationResult(OperationResultCode.Success);
		}

		#endregion

		#region Pin  Code

		/// <summary>
		/// Replaced on every timerStart, which disposes the previous instance first.
		/// </summary>
		protected SOLNOTECTimer _timer { get; set; }

		/// <summary>
		/// When false, timerStart does nothing, so the keypad never relocks on its own.
		/// </summary>
		protected Boolean _enabledPin { get; set; }

		protected Boolean _showPin { get; set; }

		protected Boolean _showCheck { get; set; }

		protected Boolean _showSave { get; set; }

		protected Boolean _showControls { get; set; }

		protected String _initialPin { get; set; }

		/// <summary>
		/// Digits typed so far on the keypad.
		/// </summary>
		protected String _pinCode { get; set; } = "";

		/// <summary>
		/// The PIN that keypad entry is compared against; the save command replaces it.
		/// </summary>
		protected String _currentPin { get; set; } = "";

		/// <summary>
		/// Duration handed to SOLNOTECTimer. Defaults to 120 and is overwritten by the pinTimeout
		/// attribute through onUShorts.
		/// </summary>
		protected UInt16 _pinTimeout { get; set; } = 120;

		protected void establishAttributesPinCode(String start = "")
		{
			this.AddUserAttribute(
				UserAttributeType.Custom,
				"initialPin",
				"Starting PIN Code",
				cPin,
				true,
				UserAttributeRequiredForConnectionType.NoActionRequired,
				UserAttributeDataType.String,
				start);
		}

		protected void establishPropertiesPincode()
		{
			this._properties["pinCode"] = this.CreateProperty<String>(new PropertyDefinition("pinCode", String.Empty, DevicePropertyType.StaticProperty));
			this._properties["keypad"] = this.CreateProperty<Boolean>(new PropertyDefinition("keypad", String.Empty, DevicePropertyType.DynamicProperty));

			this._properties["pin"] = this.CreateProperty<Boolean>(new PropertyDefinition("pin", String.Empty, DevicePropertyType.DynamicProperty));
			this._properties["save"] = this.CreateProperty<Boolean>(new PropertyDefinition("save", String.Empty, DevicePropertyType.DynamicProperty));
		}

		/// <summary>
		/// Returns false only when check or change finds a mismatched PIN; every other command,
		/// including unknown ones, returns true.
		/// </summary>
		protected Boolean processUiInputsPinCode(String command, String[] parameters)
		{
			switch (command)
			{
				case "keypress":
					// "10" and "11" act as control keys and any other value is appended. With
					// _pinCode "123": "11" gives "12", "10" gives "", and "4" gives "1234".
					switch (parameters[0])
					{
						case "10":
							this._pinCode = "";
							break;
						case "11":
							// The empty check keeps Substring from getting a length of -1.
							this._pinCode = (String.IsNullOrEmpty(this._pinCode)) ? "" : this._pinCode.Substring(0, this._pinCode.Length - 1);
							break;
						default:
							this._pinCode += parameters[0];
							break;
					}
					((PropertyValue<String>)this._properties["pinCode"]).Value = this._pinCode;
					this.Commit();
					break;
				case "check":
					this.onConsole("BondBridge Device check");
					// The comparison ignores case under the current culture.
					if (String.Equals(this._pinCode, this._currentPin, StringComparison.CurrentCultureIgnoreCase))
					{
						((PropertyValue<String>)this._properties["pinCode"]).Value = "";
						this._pinCode = "";
						// A correct PIN clears the entry, shows only the controls section and
						// restarts the relock timer.
						this.displaySections(false, false, false, true);
						this.onUpdate();
						this.timerStart();
					}
					else
					{
						return false;
					}
					break;
				case "change":
					this.onConsole("BondBridge Device change");
					if (String.Equals(this._pinCode, this._currentPin, StringComparison.CurrentCultureIgnoreCase))
					{
						((PropertyValue<String>)this._properties["pinCode"]).Value = "";
						this._pinCode = "";
						// Shows the pin and save sections, so the next digits typed become the new
						// PIN.
						this.displaySections(true, false, true, false);
						this.onUpdate();
						this.timerStart();
					}
					else
					{
						return false;
					}
					break;
				case "cancel":
					((PropertyValue<String>)this._properties["pinCode"]).Value = "";
					this._pinCode = "";
					this.displaySections(false, false, false, true);
					this.onUpdate();
					this.Commit();

					this.timerStart();
					break;
				case "save":
					((PropertyValue<String>)this._properties["pinCode"]).Value = "";

					this.displaySections(false, false, false, true);
					this.onUpdate();

					// Must copy the code before _pinCode is cleared. An empty entry stores and
					// persists an empty PIN under "currentPin".
					this._currentPin = this._pinCode;
					this.SaveSetting("currentPin", this._pinCode);

					this._pinCode = "";

					this.timerStart();
					break;
			}

			return true;
		}

		/// <summary>
		/// When the timer expires, the pin and check sections show again and the controls hide,
		/// which relocks the tile.
		/// </summary>
		protected void timerStart()
		{
			if (!this._enabledPin)
			{
				return;
			}
			this._timer?.Dispose();
			this._timer = new SOLNOTECTimer(this._pinTimeout, false);
			this._timer.onTimedout += () =>
			{
				this.displaySections(true, true, false, false);
				this.onUpdate();
				this.timerStop();
			};
		}

		protected void timerStop()
		{
			this._timer?.Dispose();
		}

		/// <summary>
		/// Only stores the flags; a subclass's onUpdate has to push them into properties.
		/// </summary>
		protected void displaySections(Boolean pin, Boolean check, Boolean save, Boolean controls)
		{
			this._showPin = pin;
			this._showCheck = check;
			this._showSave = save;
			this._showControls = controls;
		}

		#endregion

		#region Initialize

		/// <summary>
		/// The steps run in order: transport, protocol, then DriverData, and the attribute handlers
		/// are attached last. An exception is logged and not rethrown, which can leave the handlers
		/// unattached.
		/// </summary>
		public virtual void Initialize()
		{
			try
			{
				this.onConsole($"Initialize");

				this.ConnectionTransport = new HttpTransport();

				this.DeviceProtocol = new Protocol(this.ConnectionTransport, 1);
				this.DeviceProtocol.Initialize(this.DriverData);
				((Protocol)this.DeviceProtocol).onStringChanged += this.onStrings;
				((Protocol)this.DeviceProtocol).onBoolChanged += this.onBools;
				((Protocol)this.DeviceProtocol).onUShortChanged += this.onUShorts;
			}
			catch (Exception ex)
			{
				this.onException($"Initialize", ex);
			}
		}

		#endregion

		#region Access Methods

		/// <summary>
		/// Stored upper-cased by onStrings.
		/// </summary>
		protected String _licenseKey { get; set; } = "";

		protected Boolean _onHome { get; set; }

		protected Boolean _onRoom { get; set; }

		protected Boolean _onClick { get; set; } = true;

		protected Boolean _onlyFeedback { get; set; }

		protected Boolean _onlyTile { get; set; } = true;

		/// <summary>
		/// Keys not listed are ignored. Overrides should call the base method so these fields stay
		/// current.
		/// </summary>
		protected virtual void onStrings(String key, String value)
		{
			this.onConsole($"onStrings {key}:{value}");

			switch(key)
			{
				case "licenseKey":
					this._licenseKey = value.ToUpper();
					break;
				case "initialPin":
					this._initialPin = value;
					break;
			}
		}

		protected virtual void onBools(String key, Boolean value)
		{
			this.onConsole($"onBools   {key}:{value}");

			switch (key)
			{
				case "onHome":
					this._onHome = value;
					break;
				case "onRoom":
					this._onRoom = value;
					break;
				case "onClick":
					this._onClick = value;
					break;
				case "onlyFeedback":
					this._onlyFeedback = value;
					break;
				case "onlyTile":
					this._onlyTile = value;
					break;
			}
		}

		protected virtual void onUShorts(String key, UInt16 value)
		{
			this.onConsole($"onUshorts {key}:{value}");

			switch (key)
			{
				case "pinTimeout":
					this._pinTimeout = value;
					break;
			}
		}

		/// <summary>
		/// Converts a stored setting to T using the invariant culture. When no setting exists, it
		/// saves original so later reads find it; for example, a first call getSetting("x",
		/// (UInt16)120) saves and returns 120.
		/// </summary>
		protected T getSetting<T>(String key, T original)
		{
			T item = original;
			Object o = this.GetSetting(key);
			if (o != null)
			{
				item = (T)Convert.ChangeType(o, typeof(T), CultureInfo.InvariantCulture);
			}
			else
			{
				this.SaveSetting(key, original);
			}
			return item;
		}

		#endregion

		#region Dispose 

		/// <summary>
		/// The license is disposed before the base device.
		/// </summary>
		public override void Dispose()
		{
			this.onConsole("Dispose");

			this._license.Dispose();

			base.Dispose();
		}

		#endregion

		#region Ui

		/// <summary>
		/// Reads UiDefinition.xml from the folder and applies four text replacements in order. Any
		/// exception, such as a missing file, returns an empty string.
		/// </summary>
		protected override String GetUiDefinition(String uiFolderPath)
		{
			String result = String.Empty;
			try
			{
				String path = uiFolderPath + "/UiDefinition.xml";

				this.onConsole($"getUIDefinition C:{this._onClick} H:{this._onHome} R:{this._onRoom} F:{path}");

				String uid = File.ReadAllText(path);

				// When the tile is tile-only, removing the navigation to MainPage leaves it with
				// no extra page.
				String o1 = this._onlyTile ? uid.Replace("navigation=\"show:MainPage\"", "") : uid;
				// The toggle action is removed only when the tile is neither clickable nor
				// tile-only. With onClick false and onlyTile true, the toggle stays.
				String o2 = (this._onClick || this._onlyTile) ? o1 : o1.Replace("action=\"command:toggle\"", "");
				// These replacements only turn false into true, so a definition that already says
				// true stays shown whatever the attribute is.
				String o3 = this._onHome ? o2.Replace("showinhomepage=\"#false\"", "showinhomepage=\"#true\"") : o2;
				String o4 = this._onRoom ? o3.Replace("showinroompage=\"#false\"", "showinroompage=\"#true\"") : o3;

				result = o4;
			}
			catch (Exception ex)
			{
				this.onException("getUIDefinition", ex);
			}
			return result;
		}

		#endregion

		#region Update Tile

		/// <summary>
		/// Shows the spinner without latching, so a later error can replace it.
		/// </summary>
		protected virtual void onBegin()
		{
			this.onConsole("onBegin");

			this._initializing = true;

			this.onError("Initializing", "icSpinner", false);
		}

		protected virtual void onEnd()
		{
			this.onEnd(false);
		}

		/// <summary>
		/// onLicensed calls this with true to clear a latched error; the parameterless onEnd keeps
		/// any latch.
		/// </summary>
		protected virtual void onEnd(Boolean reset)
		{
			this.onConsole($"onEnd {reset}");

			if (reset) this._hasError = false;

			this._initializing = false;

			// From here on, onLicense acts on license changes.
			this._isInitialized = true;

			this.onUpdate();
		}

		protected virtual void onUpdate()
		{
			this.onConsole($"onUpdate");
		}

		#endregion
	}

	/// <summary>
	/// Parses no device data; its job is to forward attribute values to the extension through its
	/// delegates.
	/// </summary>
	public class Protocol : ABaseDriverProtocol
	{
		public Action<string, string> onStringChanged;
		public Action<string, bool> onBoolChanged;
		public Action<string, UInt16> onUShortChanged;
		public Action<string> onReceived;

		public Protocol(ISerialTransport transport, byte id) : base(transport, id)
		{
			// Marked connected from construction, and ConnectionChangedEvent ignores later
			// changes.
			this.IsConnected = true;
		}

		protected override void ConnectionChangedEvent(bool connection)
		{ }

		protected override void ChooseDeconstructMethod(ValidatedRxData validatedData)
		{ }

		/// <summary>
		/// Raw received text is passed to onReceived when a handler is set, and dropped otherwise.
		/// </summary>
		public override void DataHandler(string rx)
		{
			this.onReceived?.Invoke(rx);
		}

		/// <summary>
		/// Each overload forwards by value type; with no handler attached, the value is dropped.
		/// </summary>
		public override void SetUserAttribute(string attributeId, bool attributeValue)
		{
			this.onBoolChanged?.Invoke(attributeId, attributeValue);
		}

		public override void SetUserAttribute(string attributeId, string attributeValue)
		{
			this.onStringChanged?.Invoke(attributeId, attributeValue);
		}

		public override void SetUserAttribute(string attributeId, UInt16 attributeValue)
		{
			this.onUShortChanged?.Invoke(attributeId, attributeValue);
		}
	}
}
