/*
 * Declares the contract for a device reached through a named COM port: commands that switch, dim
 * and toggle two triggers, each reporting success as a bool, plus a connection probe, a way to set
 * the port, and events raised when connection, error or trigger state changes.
 */
using System;

namespace EltaZa.LightingControl
{
    public enum LightingTransition
    {
        Instant,
        LinearDim
    }

    public interface ILightingControl
    {
        event EventHandler<IsConnectedChangedEventArgs> IsConnectedChanged;
        event EventHandler<LightingControlErrorEventArgs> ErrorChanged;
        event EventHandler<TriggerEnabledChangedEventArgs> TriggerEnabledChanged;
        bool IsConnected { get; }
        string ComPort { get; }

        bool LightsOn(LightingTransition transition);
        bool LightsOff(LightingTransition transition);
        bool LightsDimToPercentage(uint dimPercentage);
        bool ToggleTrigger1(bool enabled);
        bool ToggleTrigger2(bool enabled);
        void UpdateIsConnected();
        void PIM_Sleep();
        void Connect(string comPortName);
    }
}
