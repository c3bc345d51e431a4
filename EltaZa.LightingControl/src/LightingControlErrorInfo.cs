/*
 * Carries error details for the lighting controller: an info object with a user-facing message, an
 * optional technical message and the exception, and event args that pair that info with the port
 * name. The controller passes null info when it clears an error.
 */
using System;

namespace EltaZa.LightingControl
{
    public class LightingControlErrorEventArgs : EventArgs
    {
        public readonly LightingControlErrorInfo ErrorInfo;
        public readonly string PortName;

        public LightingControlErrorEventArgs(LightingControlErrorInfo errorInfo, string portName)
        {
            ErrorInfo = errorInfo;
            PortName = portName;
        }
    }

    public class LightingControlErrorInfo
    {
        public string Message;
        public string TechnicalMessage;
        public Exception Exception;

        public LightingControlErrorInfo(string message, string technicalMessage = null, Exception exception = null)
        {
            Message = message;
            TechnicalMessage = technicalMessage;
            Exception = exception;
        }
    }
}
