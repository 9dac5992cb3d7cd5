using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;
namespace SOLNOTEC.SDK.Platform
{
    public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
    {
        SOLNOTECRelayDevice _relay;

        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay)
        {
            Relay = relay;
            ID = relay.ID;
            Name = relay.Name;
            Manufacturer = relay.Manufacturer;
            Model = relay.Model;
            SerialNumber = relay.SerialNumber;
            Address = relay.Address;
            hasPolling = relay.hasPolling;
            pollingSeconds = relay.pollingSeconds;
            pollingMin = relay.pollingMin;
            pollingMax = relay.pollingMax;
            isDimmable = false;
            isInitialized = true;
            // The relay's console handler is shared, so messages from both objects go to the same
            // place.
            onConsole = relay.onConsole;
            sync();
        }

        /// <summary>
        /// The private setter means only the constructor assigns the relay.
        /// </summary>
        public SOLNOTECRelayDevice Relay { get { return _relay; } private set { _relay = value; } }

        public void sync()
        {
            onConsole?.Invoke($"solnoTecRelayAsLight.sync() >>> {Relay.Name}, isOn: {Relay.isOn}");
            Name = Relay.Name;
            isOn = Relay.isOn;
            isAvailable = Relay.isAvailable;
            I = Relay.isOn == true ? 1 : 0;
        }
        public override void setOn()
        {
            onConsole?.Invoke("solnoTecRelayAsLight.setOn() >>> " + Name);
            Relay.setOn();
        }

        public override void setOff()
        {
            onConsole?.Invoke("solnoTecRelayAsLight.setOff() >>> " + Name);
            Relay.setOff();
        }

        public override void setI()
        {
            onConsole?.Invoke($"solnoTecRelayAsLight.setI() >>> {Name}, val: {I}");
            if (I > 0)
            {
                Relay.setOn();
            }
            else
            {
                Relay.setOff();
            }
        }

        public override void pollingUpdate()
        {
            onConsole?.Invoke("solnoTecRelayAsLight.pollingUpdate() >>> " + Name);
            Relay.pollingUpdate();
        }

    }

}
