/*
 * Drives a device on a serial port by writing fixed command strings, opening a fresh SerialPort
 * for every command and for every connection probe. Connect stores the port name and probes the
 * device. Every lighting and trigger command goes through SendString, which serializes callers on
 * one lock, starts writes at least one second apart and records failures. Connection state and the
 * last error live in properties whose setters raise IsConnectedChanged and ErrorChanged only when
 * the value changes, and exceptions thrown by those subscribers are swallowed. UpdateIsConnected
 * takes the same lock, so a probe and a command never use the port at the same time.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Threading;

namespace EltaZa.LightingControl
{
    #region Event Args
    /// <summary>
    /// Carries the new value, and is raised only when IsConnected actually changes.
    /// </summary>
    public class IsConnectedChangedEventArgs : EventArgs
    {
        public readonly bool IsConnected;

        public IsConnectedChangedEventArgs(bool isConnected)
        {
            IsConnected = isConnected;
        }
    }

    public class PimDataReceivedEventArgs : EventArgs
    {
        public readonly string PortName;
        public readonly string Data;

        public PimDataReceivedEventArgs(string portName, string data)
        {
            PortName = portName;
            Data = data;
        }
    }

    /// <summary>
    /// TriggerId is 1 or 2, matching the ToggleTrigger method that raised it.
    /// </summary>
    public class TriggerEnabledChangedEventArgs : EventArgs
    {
        public readonly int TriggerId;
        public readonly bool Enabled;

        public TriggerEnabledChangedEventArgs(int triggerId, bool enabled)
        {
            TriggerId = triggerId;
            Enabled = enabled;
        }
    }
    #endregion

    public class LightingControl : ILightingControl
    {
        #region Events
        /// <summary>
        /// Each event starts with an empty delegate, so it always has at least one handler and can
        /// be invoked with no subscribers.
        /// </summary>
        public event EventHandler<IsConnectedChangedEventArgs> IsConnectedChanged = delegate { };
        public event EventHandler<LightingControlErrorEventArgs> ErrorChanged = delegate { };
        public event EventHandler<TriggerEnabledChangedEventArgs> TriggerEnabledChanged = delegate { };
        #endregion

        #region Fields
        private bool _isConnected;
        /// <summary>
        /// Holds the time of the last SendString write. It is null until the first command, so the
        /// first command is never delayed, and UpdateIsConnected does not set it.
        /// </summary>
        private DateTime? _lastCommandTime;
        /// <summary>
        /// The same value serves as the lock wait, the probe reply wait and the port read and write
        /// timeouts.
        /// </summary>
        private const int SerialReadWriteTimeoutMs = 5000;
        private LightingControlErrorInfo _lastError;
        #endregion

        #region Properties
        public LightingControlErrorInfo LastError
        {
            get
            {
                return _lastError;
            }
            private set
            {
                // This is a reference comparison. Setting null over null is silent, but every new
                // LightingControlErrorInfo raises ErrorChanged even with identical text, and
                // clearing a stored error raises it once with null info.
                if(_lastError == value) return;
                _lastError = value;
                NotifyErrorChanged(_lastError);
            }
        }
        
        /// <summary>
        /// SendString sleeps so that consecutive writes start at least this far apart.
        /// </summary>
        private readonly TimeSpan CommandMinimumTimePeriod = TimeSpan.FromMilliseconds(1000);
        private readonly TimeSpan _syncTimeout = TimeSpan.FromMilliseconds(SerialReadWriteTimeoutMs);
        private readonly object _syncRoot = new object();
        #endregion

        public string ComPort { get; private set; }
        public bool IsConnected 
        {
            get
            {
                return _isConnected;
            }
            private set
            {
                // Because the event fires only on change, repeated failed sends report
                // IsConnectedChanged just once.
                if (_isConnected == value)
                    return;
                _isConnected = value;
                RaiseIsConnectedChanged(value);
            }
        }

        #region PIM Commands

        /// <summary>
        /// Returns false if the lock is not taken within five seconds or if the write throws. An
        /// enum value with no case throws instead of sending.
        /// </summary>
        public bool LightsOn(LightingTransition transition)
        {
            switch (transition)
            {
                case LightingTransition.Instant:
                    return SendString("\x14" + "8704" + "02" + "01" + "FF" + "2053" + "\r");
                case LightingTransition.LinearDim:
                    return SendString("\x14" + "8704" + "02" + "0B" + "FF" + "2049" + "\r");
                default:
                    throw new NotImplementedException("Transition " + transition + " is not implemented.");
            }
        }

        public bool LightsOff(LightingTransition transition)
        {
            switch (transition)
            {
                case LightingTransition.Instant:
                    return SendString("\x14" + "8704" + "02" + "02" + "FF" + "2052" + "\r");
                case LightingTransition.LinearDim:
                    return SendString("\x14" + "8704" + "02" + "0C" + "FF" + "2048" + "\r");
                default:
                    throw new NotImplementedException("Transition not implemented.");
            }
        } 
        /// <summary>
        /// Percentages that have no case in GetDimCommandString fall back to its default string.
        /// </summary>
        public bool LightsDimToPercentage(uint dimPercentage)
        {
            return SendString(GetDimCommandString(dimPercentage));
        }

        /// <summary>
        /// The trigger event is raised only after a successful write, on the caller's thread and
        /// without a catch, so an exception from a subscriber reaches the caller even though the
        /// command was sent.
        /// </summary>
        public bool ToggleTrigger1(bool enabled)
        {
            bool ret = enabled
                           ? SendString("\x14" + "8704" + "02" + "03" + "FF" + "2051" + "\r")
                           : SendString("\x14" + "8704" + "02" + "03" + "FF" + "2150" + "\r");
            if (ret)
            {
                RaiseTriggerEnabledChanged(1, enabled);
            }
            return ret;
        }

        private void RaiseTriggerEnabledChanged(int triggerId, bool enabled)
        {
            EventHandler<TriggerEnabledChangedEventArgs> handler = TriggerEnabledChanged;
            if (handler != null)
            {
                handler(this, new TriggerEnabledChangedEventArgs(triggerId, enabled));
            }
        }

        /// <summary>
        /// Follows the same flow as ToggleTrigger1 but reports trigger id 2.
        /// </summary>
        public bool ToggleTrigger2(bool enabled)
        {
            bool ret = enabled
                           ? SendString("\x14" + "8704" + "02" + "04" + "FF" + "2050" + "\r")
                           : SendString("\x14" + "8704" + "02" + "04" + "FF" + "214F" + "\r");
            if (ret)
            {
                RaiseTriggerEnabledChanged(2, enabled);
            }
            return ret;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// If another call holds the lock for more than five seconds, the probe is skipped and
        /// IsConnected keeps its old value.
        /// </summary>
        public void UpdateIsConnected()
        {
            if(!Monitor.TryEnter(_syncRoot, _syncTimeout))
            {
                return;
            }
            try
            {
                using var ev = new ManualResetEvent(false);

                using(SerialPort port = CreateSerialPort(ComPort))
                {
                    port.Open();
                    // The handler is attached before the write so that a reply arriving
                    // immediately still sets the event.
                    SerialDataReceivedEventHandler handler =
                        (sender, args) => ev.Set();
                    port.DataReceived += handler;
                    // Sends the same string as ToggleTrigger1(true), but without raising
                    // TriggerEnabledChanged and without the one-second spacing.
                    port.Write("\x14" + "8704" + "02" + "03" + "FF" + "2051" + "\r");
                    if (ev.WaitOne(TimeSpan.FromMilliseconds(SerialReadWriteTimeoutMs)))
                    {
                        // DataReceived can fire on the first bytes, so this pause lets more of the
                        // reply arrive before ReadExisting takes whatever is buffered.
                        Thread.Sleep(100);
                        string data = port.ReadExisting();
                        IsConnected = IsValidResponseToConnectionTestPacket(data);
                    }
                    else
                    {
                        IsConnected = false;
                    }
                    port.DataReceived -= handler;
                    // Runs whether or not a reply came, so a silent device clears LastError while
                    // IsConnected becomes false.
                    LastError = null;
                }
            }
            catch (Exception ex)
            {
                // Catches failures from opening the port, such as a missing or busy port, as well
                // as write timeouts.
                IsConnected = false;
                LastError = new LightingControlErrorInfo("Error trying to connect.", "An exception occurred.", ex);
            }
            finally
            {
                Monitor.Exit(_syncRoot);
            }
        }

        public void PIM_Sleep()
        {
            // Only blocks the calling thread for 50 ms; it takes no lock and sends nothing.
            Thread.Sleep(50);
        }

        public void Connect(string comPortName)
        {
            if (String.IsNullOrEmpty(comPortName))
            {
                throw new ArgumentException(String.Format("Must specify a valid com port: '{0}'", comPortName));
            }
            // The port is stored before probing and kept even when the probe fails, so later
            // commands still target it.
            ComPort = comPortName;
            UpdateIsConnected();
        }

        #endregion

        #region Private

        private string GetDimCommandString(uint dimPercentage)
        {
            // Only the listed percentages have their own string. Any other value, for example 30
            // or 100, gets the same string as 10, and 0 gets the same string as
            // LightsOff(LinearDim).
            switch (dimPercentage)
            {
                case 0:
                    return "\x14" + "8704" + "02" + "0C" + "FF" + "2048" + "\r";
                case 5:
                    return "\x14" + "8704" + "02" + "05" + "FF" + "204F" + "\r";
                case 10:
                    return "\x14" + "8704" + "02" + "06" + "FF" + "204E" + "\r";
                case 15:
                    return "\x14" + "8704" + "02" + "07" + "FF" + "204D" + "\r";
                case 20:
                    return "\x14" + "8704" + "02" + "08" + "FF" + "204C" + "\r";
                case 25:
                    return "\x14" + "8704" + "02" + "09" + "FF" + "204B" + "\r";
                case 50:
                    return "\x14" + "8704" + "02" + "0A" + "FF" + "204A" + "\r";
                default:
                    return "\x14" + "8704" + "02" + "06" + "FF" + "204E" + "\r";
            }
        }

        private bool SendString(string data)
        {
            // Returns false without touching LastError or IsConnected when the lock is not
            // obtained in time.
            if(!Monitor.TryEnter(_syncRoot, _syncTimeout))
            {
                return false;
            }
            // Stamped again after the wait, before the write, and stored in finally even when the
            // write fails, so a failed command still spaces out the next one.
            DateTime commandTime = DateTime.Now;
            try
            {
                // Ensure we wait CommandMinimumTimePeriod between commands
                if(_lastCommandTime.HasValue)
                {
                    // Example: if the previous command was stamped at t and it is now t+300 ms,
                    // the thread sleeps 700 ms while still holding the lock, and other callers
                    // wait behind it.
                    TimeSpan timePassedSinceLastCommand = commandTime - _lastCommandTime.Value;
                    if(timePassedSinceLastCommand < CommandMinimumTimePeriod)
                    {
                        Thread.Sleep(CommandMinimumTimePeriod - timePassedSinceLastCommand);
                    }
                }
                commandTime = DateTime.Now;
                try
                {
                    using (SerialPort port = CreateSerialPort(ComPort))
                    {
                        port.Open();
                        port.Write(data);
                        port.Close();
                        // Success clears the error but never sets IsConnected back to true; only
                        // UpdateIsConnected can do that.
                        LastError = null;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    IsConnected = false;
                    LastError = new LightingControlErrorInfo("Command failed.", "Error sending string to device.", ex);
                    return false;
                }
            }
            finally
            {
                _lastCommandTime = commandTime;
                Monitor.Exit(_syncRoot);
            }
        }

        /// <summary>
        /// The args carry the current ComPort, and errorInfo is null when an error has been
        /// cleared.
        /// </summary>
        private void NotifyErrorChanged(LightingControlErrorInfo errorInfo)
        {
            try
            {
                EventHandler<LightingControlErrorEventArgs> handler = ErrorChanged;
                if (handler != null)
                {
                    handler.Invoke(this, new LightingControlErrorEventArgs(errorInfo, ComPort));
                }
            }
            catch (Exception)
            {
                // Do not let exceptions outside of this class bubble up.
            }
        }

        private void RaiseIsConnectedChanged(bool isConnected)
        {
            try
            {
                EventHandler<IsConnectedChangedEventArgs> handler = IsConnectedChanged;
                if (handler != null)
                {
                    handler(this, new IsConnectedChangedEventArgs(isConnected));
                }
            }
            catch (Exception)
            {
                // Do not let exceptions outside of this class bubble up.
            }
        }

        private bool IsValidResponseToConnectionTestPacket(string data)
        {
            // Any reply that contains this substring anywhere counts as connected, and an empty
            // read fails.
            return data.Contains("PA");
        }

        /// <summary>
        /// Returns a new, unopened port on each call. Callers open and dispose it, so the port is
        /// held only for one command or probe. The settings are 4800 baud, 8 data bits, no parity,
        /// one stop bit, no handshake and DTR asserted.
        /// </summary>
        private static SerialPort CreateSerialPort(string portName)
        {
            return new SerialPort(portName)
            {
                BaudRate = 4800,
                Parity = Parity.None,
                StopBits = StopBits.One,
                DataBits = 8,
                Handshake = Handshake.None,
                DtrEnable = true,
                ReadTimeout = SerialReadWriteTimeoutMs,
                WriteTimeout = SerialReadWriteTimeoutMs
            };
        }
        #endregion
    }
}
