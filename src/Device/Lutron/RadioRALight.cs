/*
 * Models one lighting zone of a RadioRA system as a light device. It keeps the zone's 0–100 level,
 * its on state and the last level it was on at. setOn, setOff and setI all go through sendLevel,
 * which builds a command, hands it to the owning SOLNOTECRadioRA, applies the level locally and
 * reports a change back to the owner. Feedback from the system enters through feedbackOn and
 * setAvailable, which only return whether something changed. Level state is updated under the sync
 * lock, and owner notification happens after that lock is released.
 */
using System;
using System.Globalization;

namespace SOLNOTEC.Device.Lutron {
    public class RadioRALight : SOLNOTEC.BaseClass.SOLNOTECLightDevice {
        public const string cDimmer = "Dimmer";
        public const string cSwitch = "Switch";
        private readonly SOLNOTECRadioRA radioRA;
        private readonly object sync = new object();
        private int systemNumber;
        private int zone;
        private bool switchType;
        /// <summary>
        /// Starts true, and sendLevel sends nothing for a zone that is not listed.
        /// </summary>
        private bool listed = true;
        private double level;
        /// <summary>
        /// Level used to turn a dimmer on before any nonzero level has been applied; applyLevel
        /// replaces it with each later on level.
        /// </summary>
        private double onLevel = 100d;
        /// <summary>
        /// Number puts system 0 and 1 zones at the zone number itself and places higher systems
        /// after SOLNOTECRadioRA.zonesMax, so zone 5 of system 2 gets zonesMax + 5. Index is Number
        /// - 1. The light starts unavailable, so commands are dropped until setAvailable(true) is
        /// called.
        /// </summary>
        internal RadioRALight(SOLNOTECRadioRA radio, int system, int zoneNumber) {
            radioRA = radio;
            setSystemNumber(system);
            setZone(zoneNumber);
            Number = (system <= 1 ? 0 : SOLNOTECRadioRA.zonesMax) + zoneNumber;
            Index = Number - 1;
            ID = makeId(system, zoneNumber);
            Name = system > 0 ? string.Format(ap.lp(293912993), system, zoneNumber) : string.Format(ap.lp(293912978), zoneNumber);
            Address = system > 0 ? string.Format(ap.lp(293913019), system, zoneNumber) : zoneNumber.ToString(CultureInfo.InvariantCulture);
            Manufacturer = ap.lp(293928036);
            Model = ap.lp(293928049);
            isDimmable = true;
            IScale.deviceMin = 0d;
            IScale.deviceMax = 100d;
            TTunitMs = 1000L;
            isAvailable = false;
            isInitialized = true;
        }
        /// <summary>
        /// The first entry is the same model text given in the constructor; setType treats a match
        /// on the second entry as switch type.
        /// </summary>
        public static readonly string[] types = new string[]{ap.lp(293928049), ap.lp(293922840)};
        public int SystemNumber {
            get => systemNumber;
        }
        private void setSystemNumber(int value) {
            systemNumber = value;
        }
        public int Zone {
            get => zone;
        }
        private void setZone(int value) {
            zone = value;
        }
        public bool isSwitch {
            get => switchType;
        }
        private void setSwitch(bool value) {
            switchType = value;
        }
        public bool isListed {
            get => listed;
        }
        internal void setListed(bool value) {
            listed = value;
        }
        public double Level {
            get => level;
        }
        private void setLevel(double value) {
            level = value;
        }
        /// <summary>
        /// The trailing field is filled only for unlisted zones; listed ones get an empty string
        /// there.
        /// </summary>
        public override string ToString() => string.Format(ap.lp(293913034), ID, Name, isSwitch ? ap.lp(293922840) : ap.lp(293928049), isOn ? ap.lp(293928126) : ap.lp(293928116), Level, isAvailable ? ap.lp(293928149) : ap.lp(293928135), isListed ? string.Empty : ap.lp(293913082));
        /// <summary>
        /// System 0 or below gives an id built from the zone alone; positive systems include both
        /// numbers.
        /// </summary>
        internal static string makeId(int system, int zoneNumber) {
            if (system <= 0) return string.Format(ap.lp(293913104), zoneNumber);
            return string.Format(ap.lp(293913122), system, zoneNumber);
        }
        /// <summary>
        /// Matching trims and ignores case. On no match it returns a message listing the valid
        /// types and changes nothing; on success it returns an empty string. Turning a lit zone
        /// into a switch snaps its level to 100, and the owner is told only after the lock is
        /// released.
        /// </summary>
        public string setType(string type) {
            TypeMatch match = new TypeMatch();
            match.type = type;
            onConsole?.Invoke(ap.lp(293913145) + ID + ap.lp(293921055) + match.type);
            string found = Array.Find(types, match.matches);
            if (found == null) return ap.lp(293922777) + string.Join(ap.lp(293922801), types);
            bool changed = false;
            lock (sync) {
                setSwitch(found == ap.lp(293922840));
                Model = found;
                if (isSwitch && Level > 0d) changed = applyLevel(100d);
            }
            if (changed) radioRA.notifyChanged(this);
            return string.Empty;
        }
        /// <summary>
        /// Returns true only when availability actually flipped, so the caller can decide whether
        /// to notify.
        /// </summary>
        internal bool setAvailable(bool available) {
            onConsole?.Invoke(string.Format(ap.lp(293913173), ID, available));
            bool changed = !(available == isAvailable);
            isAvailable = available;
            return changed;
        }
        /// <summary>
        /// Feedback that repeats the current on state is ignored, so a dimmer at 40 that reports
        /// "on" stays at 40. Otherwise "on" restores 100 for a switch or onLevel for a dimmer, and
        /// "off" sets 0. The caller notifies on a true result.
        /// </summary>
        internal bool feedbackOn(bool on) {
            onConsole?.Invoke(string.Format(ap.lp(293913210), ID, on));
            lock (sync) {
                if (on == isOn) return false;
                return applyLevel(on ? isSwitch ? 100d : onLevel : 0d);
            }
        }
        private bool applyLevel(double value) {
            onConsole?.Invoke(string.Format(ap.lp(293913246), ID, value));
            double clamped = Math.Max(0d, Math.Min(100d, value));
            if (isSwitch) clamped = clamped > 0d ? 100 : 0;
            bool on = clamped > 0d;
            bool changed = on != isOn || Math.Abs(clamped - Level) > 0.001;
            setLevel(clamped);
            if (on) onLevel = clamped;
            I = clamped / 100d;
            isOn = on;
            return changed;
        }
        public override void setOn() {
            onConsole?.Invoke(string.Format(ap.lp(293913277), ID, onLevel));
            sendLevel(isSwitch ? 100d : onLevel, TT);
        }
        public override void setOff() {
            onConsole?.Invoke(ap.lp(293913310) + ID);
            sendLevel(0d, TT);
        }
        public override void setI() {
            onConsole?.Invoke(string.Format(ap.lp(293913337), ID, I));
            sendLevel(Math.Max(0d, Math.Min(1d, I)) * 100d, TT);
        }
        /// <summary>
        /// An unlisted or unavailable zone returns here without sending or changing state.
        /// </summary>
        private void sendLevel(double value, long ms) {
            onConsole?.Invoke(string.Format(ap.lp(293913375), ID, value, ms));
            if (!isListed || !isAvailable) return;
            int percent;
            string command;
            int seconds;
            // Switches get a plain on/off command with no fade time.
            if (isSwitch) {
                percent = value > 0d ? 100 : 0;
                command = string.Format(ap.lp(293913416), Zone, percent > 0 ? ap.lp(293927693) : ap.lp(293927712));
            } else {
                // Percent is rounded away from zero (45.5 gives 46). The fade time is clamped to
                // 0–240000 ms and rounded to whole seconds, so 1500 ms gives 2 s. 400 ms gives 0,
                // which selects the command form without a fade time.
                percent = (int)Math.Round(Math.Max(0d, Math.Min(100d, value)), MidpointRounding.AwayFromZero);
                seconds = (int)Math.Round(Math.Max(0L, Math.Min(240000L, ms)) / 1000d, MidpointRounding.AwayFromZero);
                command = seconds > 0 ? string.Format(ap.lp(293913452), Zone, percent, seconds) : string.Format(ap.lp(293913434), Zone, percent);
            }
            // Local state is applied right after sending, using the rounded percent, without
            // waiting for feedback.
            radioRA.sendCommand(command, this);
            bool changed;
            lock (sync) {
                changed = applyLevel(percent);
            }
            if (changed) radioRA.notifyChanged(this);
        }
        /// <summary>
        /// Holds the wanted type so its matches method can serve as the predicate for Array.Find; a
        /// null on either side compares as empty.
        /// </summary>
        private sealed class TypeMatch {
            public string type;
            public bool matches(string candidate) => string.Equals((candidate ?? string.Empty).Trim(), (type ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
