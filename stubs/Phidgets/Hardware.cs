// Plain stand-in of the Phidgets device library, host side (example/ and tests/ only): attaches
// stand-in readers and boards by serial number, puts tags on readers and changes digital inputs.
// Events are delivered in order on one thread of their own.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Phidgets.StandIn
{
    /// <summary>
    /// Keeps a lock-guarded record of simulated devices by serial number, of opened Phidget objects
    /// and of open Managers. Attach, Detach, PutTag, RemoveTag and SetInput change that record and
    /// post the matching attach, detach, tag and input events to one background queue. The queue
    /// delivers events in posting order and writes handler exceptions to standard error. An opened
    /// object binds to the first attached device of its kind whose serial it asked for, or any
    /// serial for zero or less, when no other opened object holds that device. Flush waits at most
    /// five seconds for earlier events.
    /// </summary>
    internal class Device
    {
        public string m_kind;
        public string m_name;
        public int m_serial;
        public string m_tag;
        public RFID.RFIDTagProtocol m_protocol;
    }

    public static class Hardware
    {
        internal static readonly object s_lock = new object();
        private static readonly List<Device> s_devices = new List<Device>();
        private static readonly List<Phidget> s_opened = new List<Phidget>();
        private static readonly List<Manager> s_managers = new List<Manager>();
        private static readonly BlockingCollection<Action> s_events = new BlockingCollection<Action>();

        static Hardware()
        {
            new Thread(() =>
            {
                foreach (Action lEvent in s_events.GetConsumingEnumerable())
                {
                    try
                    {
                        lEvent();
                    }
                    catch (Exception lException)
                    {
                        Console.Error.WriteLine("Exception in a Phidgets event handler: " + lException);
                    }
                }
            }) { IsBackground = true, Name = "Phidgets events" }.Start();
        }

        internal static void Post(Action _event)
        {
            s_events.Add(_event);
        }

        /// <summary>
        /// Waits until every event posted so far has been delivered.
        /// </summary>
        public static void Flush()
        {
            var lDone = new ManualResetEventSlim();
            Post(lDone.Set);
            lDone.Wait(5000);
        }

        /// <summary>
        /// What the events and the Manager tell of a device.
        /// </summary>
        private static Phidget Info(Device _device)
        {
            return _device.m_kind == "RFID" ? (Phidget)new RFID { m_device = _device } : new InterfaceKit { m_device = _device };
        }

        internal static List<Phidget> AttachedDevices()
        {
            lock (s_lock)
            {
                return s_devices.Select(Info).ToList();
            }
        }

        private static bool Matches(Phidget _phidget, Device _device)
        {
            return _phidget.Kind == _device.m_kind && (_phidget.m_openSerial <= 0 || _phidget.m_openSerial == _device.m_serial)
                && !s_opened.Any(p => p != _phidget && p.m_device == _device);
        }

        internal static void Open(Phidget _phidget)
        {
            lock (s_lock)
            {
                s_opened.Add(_phidget);
                _phidget.m_device = s_devices.FirstOrDefault(d => Matches(_phidget, d));
                if (_phidget.m_device != null)
                {
                    Phidget lInfo = Info(_phidget.m_device);
                    Post(() => _phidget.RaiseAttach(lInfo));
                }
            }
        }

        internal static void Open(Manager _manager)
        {
            lock (s_lock)
            {
                _manager.m_open = true;
                s_managers.Add(_manager);
                foreach (Phidget lDevice in AttachedDevices())
                {
                    Post(() => _manager.RaiseAttach(lDevice));
                }
            }
        }

        internal static void Close(Phidget _phidget)
        {
            lock (s_lock)
            {
                s_opened.Remove(_phidget);
            }
        }

        internal static void Close(Manager _manager)
        {
            lock (s_lock)
            {
                _manager.m_open = false;
                s_managers.Remove(_manager);
            }
        }

        /// <summary>
        /// Plugs in an RFID reader ("RFID") or an InterfaceKit ("InterfaceKit").
        /// </summary>
        public static void Attach(string _kind, int _serialNumber)
        {
            lock (s_lock)
            {
                var lDevice = new Device { m_kind = _kind, m_serial = _serialNumber, m_name = "Phidget " + _kind + " stand-in" };
                s_devices.Add(lDevice);
                Phidget lInfo = Info(lDevice);
                foreach (Phidget lPhidget in s_opened.Where(p => p.m_device == null && Matches(p, lDevice)).Take(1).ToArray())
                {
                    lPhidget.m_device = lDevice;
                    Post(() => lPhidget.RaiseAttach(lInfo));
                }
                foreach (Manager lManager in s_managers)
                {
                    Post(() => lManager.RaiseAttach(lInfo));
                }
            }
        }

        public static void Detach(int _serialNumber)
        {
            lock (s_lock)
            {
                foreach (Device lDevice in s_devices.Where(d => d.m_serial == _serialNumber).ToArray())
                {
                    s_devices.Remove(lDevice);
                    Phidget lInfo = Info(lDevice);
                    foreach (Phidget lPhidget in s_opened.Where(p => p.m_device == lDevice).ToArray())
                    {
                        Post(() => lPhidget.RaiseDetach(lInfo));
                        lPhidget.m_device = null;
                    }
                    foreach (Manager lManager in s_managers)
                    {
                        Post(() => lManager.RaiseDetach(lInfo));
                    }
                }
            }
        }

        private static IEnumerable<T> Opened<T>(int _serialNumber) where T : Phidget
        {
            return s_opened.OfType<T>().Where(p => p.m_device != null && p.m_device.m_serial == _serialNumber).ToArray();
        }

        /// <summary>
        /// Puts a tag on the reader (taking off the one there); a reader whose antenna is on reads it.
        /// </summary>
        public static void PutTag(int _serialNumber, string _tag, RFID.RFIDTagProtocol _protocol = RFID.RFIDTagProtocol.PHIDGETS)
        {
            RemoveTag(_serialNumber);
            lock (s_lock)
            {
                foreach (Device lDevice in s_devices.Where(d => d.m_serial == _serialNumber))
                {
                    lDevice.m_tag = _tag;
                    lDevice.m_protocol = _protocol;
                }
                foreach (RFID lReader in Opened<RFID>(_serialNumber).Where(r => r.Antenna))
                {
                    Post(() => lReader.RaiseTag(_tag, _protocol));
                }
            }
        }

        public static void RemoveTag(int _serialNumber)
        {
            lock (s_lock)
            {
                foreach (Device lDevice in s_devices.Where(d => d.m_serial == _serialNumber && d.m_tag != null))
                {
                    string lTag = lDevice.m_tag;
                    RFID.RFIDTagProtocol lProtocol = lDevice.m_protocol;
                    lDevice.m_tag = null;
                    foreach (RFID lReader in Opened<RFID>(_serialNumber).Where(r => r.Antenna))
                    {
                        Post(() => lReader.RaiseTagLost(lTag, lProtocol));
                    }
                }
            }
        }

        public static void SetInput(int _serialNumber, int _index, bool _value)
        {
            lock (s_lock)
            {
                foreach (InterfaceKit lKit in Opened<InterfaceKit>(_serialNumber))
                {
                    Post(() => lKit.RaiseInputChange(_index, _value));
                }
            }
        }

        /// <summary>
        /// Unplugs everything (tests).
        /// </summary>
        public static void Reset()
        {
            Flush();
            lock (s_lock)
            {
                s_devices.Clear();
                s_opened.Clear();
                s_managers.Clear();
            }
        }
    }
}
