// Plain stand-in of the Phidgets device library (a device: not rebuilt). Devices exist only when
// the host attaches them (Phidgets.StandIn.Hardware); their events come from another thread, as
// from the real library. With no device attached, open() succeeds and waitForAttachment throws
// PhidgetException with Code 13 at once.
using System;
using System.Collections.Generic;
using System.Linq;
using Phidgets.Events;
using Phidgets.StandIn;

namespace Phidgets
{
    public class PhidgetException : Exception
    {
        public PhidgetException(string _description, int _code) : base(_description)
        {
            Description = _description;
            Code = _code;
        }

        public int Code { get; private set; }
        public string Description { get; private set; }
    }

    public class Phidget
    {
        internal int m_openSerial = -2;
        internal Device m_device;

        public event AttachEventHandler Attach;
        public event DetachEventHandler Detach;
        /// <summary>
        /// Nothing raises Error in this stub; the real library fires it when a device reports an
        /// error.
        /// </summary>
        public event ErrorEventHandler Error;

        public string Name { get { return m_device?.m_name; } }
        public int SerialNumber { get { return m_device?.m_serial ?? 0; } }
        /// <summary>
        /// Fixed at 100 in this stub; the real property gives the attached device's version.
        /// </summary>
        public int Version { get { return 100; } }
        public bool Attached { get { return m_device != null; } }

        public void open()
        {
            open(-1);
        }

        public void open(int _serialNumber)
        {
            m_openSerial = _serialNumber;
            Hardware.Open(this);
        }

        public void close()
        {
            Hardware.Close(this);
            m_openSerial = -2;
            m_device = null;
        }

        /// <summary>
        /// Throws Code 13 ("timeout exceeded") when no matching device is attached.
        /// </summary>
        public void waitForAttachment(int _milliseconds)
        {
            // The timeout is never waited out here, since the check runs once; the real call
            // blocks for up to _milliseconds while waiting for a matching device to attach.
            if (m_device == null)
            {
                throw new PhidgetException("Given timeout has been exceeded.", 13);
            }
        }

        internal virtual string Kind { get { return null; } }

        internal void RaiseAttach(Phidget _device) { Attach?.Invoke(this, new AttachEventArgs(_device)); }
        internal void RaiseDetach(Phidget _device) { Detach?.Invoke(this, new DetachEventArgs(_device)); }
    }

    public class RFID : Phidget
    {
        public enum RFIDTagProtocol
        {
            EM4100 = 1,
            ISO11785_FDX_B,
            PHIDGETS
        }

        private bool m_antenna;

        public event TagEventHandler Tag;
        public event TagEventHandler TagLost;

        internal override string Kind { get { return "RFID"; } }

        /// <summary>
        /// A tag on the reader is read while the antenna is on: switching it on reports the tag,
        /// switching it off loses it.
        /// </summary>
        public bool Antenna
        {
            get { return Attached && m_antenna; }
            set
            {
                if (!Attached)
                {
                    throw new PhidgetException("Phidget not physically attached.", 5);
                }
                lock (Hardware.s_lock)
                {
                    string lTag = m_device.m_tag;
                    RFIDTagProtocol lProtocol = m_device.m_protocol;
                    if (m_antenna != value && lTag != null)
                    {
                        Hardware.Post(value ? (Action)(() => RaiseTag(lTag, lProtocol)) : () => RaiseTagLost(lTag, lProtocol));
                    }
                    m_antenna = value;
                }
            }
        }

        public bool TagPresent { get { lock (Hardware.s_lock) { return Antenna && m_device.m_tag != null; } } }

        internal void RaiseTag(string _tag, RFIDTagProtocol _protocol) { Tag?.Invoke(this, new TagEventArgs(_tag, _protocol)); }
        internal void RaiseTagLost(string _tag, RFIDTagProtocol _protocol) { TagLost?.Invoke(this, new TagEventArgs(_tag, _protocol)); }
    }

    public class InterfaceKit : Phidget
    {
        public event InputChangeEventHandler InputChange;
        /// <summary>
        /// Nothing raises OutputChange in this stub; the real library fires it when one of the
        /// kit's outputs changes.
        /// </summary>
        public event OutputChangeEventHandler OutputChange;

        internal override string Kind { get { return "InterfaceKit"; } }

        internal void RaiseInputChange(int _index, bool _value) { InputChange?.Invoke(this, new InputChangeEventArgs(_index, _value)); }
    }

    /// <summary>
    /// Sees every attached device.
    /// </summary>
    public class Manager
    {
        internal bool m_open;

        public event AttachEventHandler Attach;
        public event DetachEventHandler Detach;
        /// <summary>
        /// Never raised in this stub, unlike the real Manager's Error event.
        /// </summary>
        public event ErrorEventHandler Error;

        public List<Phidget> Devices { get { return m_open ? Hardware.AttachedDevices() : new List<Phidget>(); } }

        public void open()
        {
            Hardware.Open(this);
        }

        public void close()
        {
            Hardware.Close(this);
        }

        internal void RaiseAttach(Phidget _device) { Attach?.Invoke(this, new AttachEventArgs(_device)); }
        internal void RaiseDetach(Phidget _device) { Detach?.Invoke(this, new DetachEventArgs(_device)); }
    }
}

namespace Phidgets.Events
{
    public delegate void AttachEventHandler(object _sender, AttachEventArgs _e);
    public delegate void DetachEventHandler(object _sender, DetachEventArgs _e);
    public delegate void ErrorEventHandler(object _sender, ErrorEventArgs _e);
    public delegate void TagEventHandler(object _sender, TagEventArgs _e);
    public delegate void InputChangeEventHandler(object _sender, InputChangeEventArgs _e);
    public delegate void OutputChangeEventHandler(object _sender, OutputChangeEventArgs _e);

    public class AttachEventArgs : EventArgs
    {
        public AttachEventArgs(Phidget _device) { Device = _device; }
        public Phidget Device { get; private set; }
    }

    public class DetachEventArgs : EventArgs
    {
        public DetachEventArgs(Phidget _device) { Device = _device; }
        public Phidget Device { get; private set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string _description, int _code) { Description = _description; Code = _code; }
        public string Description { get; private set; }
        public int Code { get; private set; }
    }

    public class TagEventArgs : EventArgs
    {
        public TagEventArgs(string _tag, RFID.RFIDTagProtocol _protocol) { Tag = _tag; protocol = _protocol; }
        public string Tag { get; private set; }
        public RFID.RFIDTagProtocol protocol { get; private set; }
    }

    public class InputChangeEventArgs : EventArgs
    {
        public InputChangeEventArgs(int _index, bool _value) { Index = _index; Value = _value; }
        public int Index { get; private set; }
        public bool Value { get; private set; }
    }

    public class OutputChangeEventArgs : EventArgs
    {
        public OutputChangeEventArgs(int _index, bool _value) { Index = _index; Value = _value; }
        public int Index { get; private set; }
        public bool Value { get; private set; }
    }
}
