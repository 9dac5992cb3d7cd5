using System;
using System.Collections.Generic;
using SOLNOTEC.Support;

namespace SOLNOTEC.Device.Lutron
{
  /// <summary>
  /// Lutron Shade Resource
  /// </summary>
  public class LutronShade : BaseClass.SOLNOTECCoverDevice
  {
    private readonly SOLNOTECLutron device;
    private int integrationID;
    private string type = string.Empty;
    private string area = string.Empty;
    private bool isMotorState;
    private bool isBlindState;
    private bool isGroupState;
    private bool isListedState = true;
    private List<int> members = new List<int>();

    /// <summary>
    /// Initializes a new instance of the SOLNOTEC.Lutron.Shade class
    /// </summary>
    /// <param name="lutron">SOLNOTECLutron map</param>
    /// <param name="integrationID">Integration ID</param>
    /// <param name="isGroup">The shade represents a Lutron group</param>
    internal LutronShade(SOLNOTECLutron lutron, int integrationID, bool isGroup = false)
    {
      device = lutron;
      IntegrationID = integrationID;
      setGroup(isGroup);
      // Different prefixes keep a group and an output with the same integration ID apart.
      ID = isGroup ? $"LutronShadeGroup#{integrationID}" : $"LutronShade#{integrationID}";
      Manufacturer = "Lutron";
      Category = BaseClass.SOLNOTECCoverCat.shade;
      hasStop = true;
      hasTransition = true;
      // Offline until the system reports it.
      isAvailable = false;
    }

    /// <summary>
    /// Gets the shade's Integration ID
    /// </summary>
    public int IntegrationID
    {
      get => integrationID;
      private set => integrationID = value;
    }

    /// <summary>
    /// Gets the output type
    /// </summary>
    public string OutputType => type;

    internal void setOutputType(string v) => type = v;

    /// <summary>
    /// Gets the area
    /// </summary>
    public string Area => area;

    internal void setArea(string v) => area = v;

    /// <summary>
    /// Gets a value indicating whether the output is motor driven
    /// </summary>
    public bool isMotor => isMotorState;

    internal void setMotor(bool v) => isMotorState = v;

    /// <summary>
    /// Gets a value indicating whether the output supports tilt operations
    /// </summary>
    public bool isBlind => isBlindState;

    internal void setBlind(bool v) => isBlindState = v;

    /// <summary>
    /// Gets a value indicating whether the shade is listed by the system
    /// </summary>
    public bool isListed => isListedState;

    internal void setListed(bool v) => isListedState = v;

    /// <summary>
    /// Gets a value indicating whether this shade represents a Lutron group/area
    /// </summary>
    public bool isGroup => isGroupState;

    private void setGroup(bool v) => isGroupState = v;

    /// <summary>
    /// Gets the known group member integration IDs, when Lutron reports the members
    /// </summary>
    public List<int> Members => members;

    internal void setMembers(List<int> v) => members = v;

    public override string ToString() => 
      $"CPAPI {(isGroup ? "Group" : string.Empty)} {IntegrationID} {Name} ({OutputType}) {state} {position} {(isBlind ? $"T:{tilt}" : string.Empty)} {(isAvailable ? "online" : "offline")}";

    internal void set(string name, string area, string outputType)
    {
      onConsole?.Invoke($"Shade {IntegrationID}: '{name}' '{area}' '{outputType}'");

      setOutputType(outputType ?? string.Empty);
      setArea(area ?? string.Empty);

      // Exact, case-sensitive match; motor outputs have no position and are driven only by raise,
      // lower and stop actions.
      setMotor(OutputType == "MOTOR");
      setBlind(OutputType == "SHADE" || OutputType == "BLIND");

      hasPosition = !isMotor;
      hasTilt = isBlind;

      Model = isMotor ? "Motor" : OutputType == "SHADE" ? "Shade" : OutputType == "BLIND" ? "Blind" : "Cover";
      Address = $"#OUTPUT,{IntegrationID}";
      Name = qualifyName(name, Area);
    }

    internal void set(string name, string area, List<int> members, bool motor, bool blind)
    {
      onConsole?.Invoke($"Shade {IntegrationID}: '{name}' Group '{area}' members={members?.Count} motor={motor} blind={blind}");

      setOutputType(string.Empty);
      setArea(area ?? string.Empty);
      setMembers(members ?? new List<int>());
      setMotor(motor);
      // A group is never both motor and blind.
      setBlind(blind && !motor);

      hasPosition = !isMotor;
      hasTilt = isBlind;

      Model = "Group";
      Address = $"#OUTPUT,{IntegrationID}";
      Name = qualifyName(name, Area);
    }

    string qualifyName(string name, string area)
    {
      onConsole?.Invoke($"Shade {IntegrationID}: Qualify '{name}' With '{area}'");

      // A blank name becomes e.g. "Shade 12" or "Group 12". The area is prefixed unless the name
      // already starts with it, ignoring case: "Blind" in "Kitchen" becomes "Kitchen-Blind", while
      // "Kitchen Blind" is unchanged.
      string baseName = string.IsNullOrWhiteSpace(name) ? $"{(isGroup ? "Group" : "Shade")} {IntegrationID}" : name.Trim();
      string area_name = (area ?? string.Empty).Trim();

      if (area_name.Length == 0 || baseName.StartsWith(area_name, StringComparison.OrdinalIgnoreCase))
        return baseName;

      return area_name + "-" + baseName;
    }

    internal bool reportPosition(double val)
    {
      onConsole?.Invoke($"Shade {Name} Position: {val}");

      // Input 0 to 100 is scaled to 0 to 1 and clamped; the first report always counts as a
      // change.
      var position = clamp(val / 100);
      var b = !isInitialized || Math.Abs(position - this.position) >= 0.005;

      this.position     = position;
      // 0.005 or below is closed, 0.995 or above is open, anything between is interrupted; e.g. 50
      // gives 0.5 and interrupted.
      state    = position <= .005 ? BaseClass.SOLNOTECMoveState.closed : position >= .995 ? BaseClass.SOLNOTECMoveState.open : BaseClass.SOLNOTECMoveState.interrupted;
      isOn     = state == BaseClass.SOLNOTECMoveState.closed;
      isInitialized = true;

      return b;
    }

    internal bool setTilt(double val)
    {
      onConsole?.Invoke($"Blind {Name} Tilt: {val}");

      // Tilt 0 to 100 folds around 50 as fully open, with 0 and 100 both closed; e.g. 75 gives
      // 25/50 = 0.5.
      var tilt = clamp((val <= 50 ? val : 100 - val) / 50);
      var b = Math.Abs(tilt - this.tilt) >= 0.005;

      this.tilt = tilt;

      return b;
    }

    /// <summary>
    /// Set state of availability
    /// </summary>
    /// <param name="available">Logical Connection</param>
    /// <returns>True if changed</returns>
    internal bool setAvailable(bool available)
    {
      onConsole?.Invoke($"Cover {Name} Available: {available}");

      bool b = available != isAvailable;

      isAvailable = available;

      return b;
    }

    internal static double clamp(double u)
    {
      return u < 0 ? 0 : u > 1 ? 1 : u;
    }

    #region IBaseCover
    /// <summary>
    /// Open the cover
    /// </summary>
    public override void setOpen()
    {
      onConsole?.Invoke($"{nameof(LutronShade)}.{nameof(setOpen)}:{Name} {isMotor}");

      // Motor outputs have no position, so a raise or lower action is sent instead.
      if (isMotor)
        device.sendAction(this, SOLNOTECLutron.cRaise);
      else
        device.sendLevel(this, 100);
    }

    /// <summary>
    /// Close the cover
    /// </summary>
    public override void setClose()
    {
      onConsole?.Invoke($"{nameof(LutronShade)}.{nameof(setClose)}:{Name} {isMotor}");

      if (isMotor)
        device.sendAction(this, SOLNOTECLutron.cLower);
      else
        device.sendLevel(this, 0);
    }

    /// <summary>
    /// Stop cover movement
    /// </summary>
    public override void setStop()
    {
      onConsole?.Invoke($"{nameof(LutronShade)}.{nameof(setStop)}:{Name} {isBlind}");

      // The stop action always goes out; blinds then also get a tilt stop.
      device.sendAction(this, SOLNOTECLutron.cStop);

      if (isBlind)
        device.sendTiltStop(this);
    }

    /// <summary>
    /// Set the cover position
    /// </summary>
    /// <param name="value">0 (closed) - 1 (open)</param>
    public override void setPosition(double value)
    {
      onConsole?.Invoke($"{nameof(LutronShade)}.{nameof(setPosition)}:{Name} {value} {isMotor}");

      if (!isMotor)
        device.sendLevel(this, (int) Math.Round(clamp(value) * 100));
    }

    /// <summary>
    /// Open the cover tilt
    /// </summary>
    public override void setTiltOpen()
    {
      onConsole?.Invoke($"{nameof(LutronShade)}.{nameof(setTiltOpen)}:{Name} {isBlind}");

      // 50 is the fully open tilt midpoint under setTilt's folding.
      if (isBlind)
        device.sendTilt(this, 50);
    }

    /// <summary>
    /// Close the cover tilt
    /// </summary>
    public override void setTiltClose()
    {
      onConsole?.Invoke($"{nameof(LutronShade)}.{nameof(setTiltClose)}:{Name} {isBlind}");

      if (isBlind)
        device.sendTilt(this, 0);
    }

    /// <summary>
    /// Set the cover tilt position
    /// </summary>
    /// <param name="value">0 (close) - 1 (open)</param>
    public override void setTiltPosition(double value)
    {
      onConsole?.Invoke($"{nameof(LutronShade)}.{nameof(setTiltPosition)}:{Name} {value} {isBlind}");

      if (isBlind)
        device.sendTilt(this, (int) Math.Round(clamp(value) * 50));
    }
    #endregion IBaseCover
  }
}
