/*
 * Attaches console handlers to the lighting control, connects it, and prints the success flag of
 * four commands. It then calls the shared weather setters and reads the flight model's singleton
 * to show the values those setters pushed into it.
 */
using System;
using DalviRel.FlightModel;
using EltaZa.LightingControl;

namespace Example
{
    /// <summary>
    /// Drives the lights through the PIM on the port named by the one argument, then sets the
    /// weather and prints what the flight model holds.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var lighting = new LightingControl();
            // The handlers are attached before Connect so that events raised while connecting are
            // printed too.
            lighting.IsConnectedChanged += (sender, e) => Console.WriteLine("IsConnectedChanged: " + e.IsConnected);
            // ErrorInfo?.Message keeps the line from throwing if an error event arrives without
            // error details.
            lighting.ErrorChanged += (sender, e) => Console.WriteLine("ErrorChanged: " + e.ErrorInfo?.Message + " on " + e.PortName);
            lighting.TriggerEnabledChanged += (sender, e) => Console.WriteLine("TriggerEnabledChanged: trigger " + e.TriggerId + " " + e.Enabled);

            // With no argument, the empty name is passed to Connect, and the tests show that
            // Connect throws ArgumentException for an empty name.
            lighting.Connect(args.Length > 0 ? args[0] : "");
            Console.WriteLine("IsConnected: " + lighting.IsConnected);
            if (lighting.LastError != null)
                Console.WriteLine("LastError: " + lighting.LastError.Message);

            // Each command returns true on success and false on failure. The tests show that
            // back-to-back commands are spaced about a second apart, so these four take several
            // seconds.
            Console.WriteLine("LightsOn(Instant): " + lighting.LightsOn(LightingTransition.Instant));
            Console.WriteLine("LightsDimToPercentage(25): " + lighting.LightsDimToPercentage(25));
            Console.WriteLine("ToggleTrigger1(true): " + lighting.ToggleTrigger1(true));
            Console.WriteLine("LightsOff(LinearDim): " + lighting.LightsOff(LightingTransition.LinearDim));

            WeatherManager weather = WeatherManager.instance;
            // The tests show that SetTemp and SetAltitude do not raise this event, so only the
            // last three setters print OnWeatherChanged.
            weather.OnWeatherChanged += () => Console.WriteLine("OnWeatherChanged");
            weather.SetTemp(85);
            weather.SetAltitude(5280);
            // The speed is drawn at random within the band; the tests show 10_15 gives a whole
            // number from 10 to 14.
            weather.SetWindSpeed(WindSpeed.Speed_10_15);
            weather.SetWindDirection(WindDirection.NORTH_EAST);
            weather.SetHumidity(Humidity.p70);

            // This is the same object the weather setters write to. The barometer was never set
            // here, so it shows whatever WeatherManager currently holds.
            CBallFlightManager flight = CBallFlightManager.GetInstance();
            Console.WriteLine("Flight model: altitude " + flight.Altitude + ", temperature " + flight.Temperature
                + ", humidity " + flight.Humidity + ", barometer " + flight.Barometer
                + ", wind speed " + flight.WindSpeed + ", wind direction " + flight.WindDirection);
        }
    }
}
