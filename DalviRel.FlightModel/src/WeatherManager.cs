/*
 * Keeps one shared set of weather conditions (wind speed and direction, humidity, altitude and
 * temperature) plus a static barometer reading. Each public setter changes one value and then
 * sends the whole set to the shared CBallFlightManager through SetWeather, so ball flight uses the
 * current conditions. The wind and humidity setters also raise OnWeatherChanged after that push,
 * but the temperature and altitude setters do not. The single instance is created on first access
 * to instance, with defaults.
 */
using System;

namespace DalviRel.FlightModel
{
    public enum WindDirection
    {
        NONE, RANDOM, NORTH,
        NORTH_EAST, EAST, SOUTH_EAST,
        SOUTH, SOUTH_WEST, WEST, NORTH_WEST
    }

    public enum WindSpeed
    {
        Speed_0, Speed_0_5, Speed_5_10,
        Speed_10_15, Speed_15_20, Speed_20_25
    }

    public enum Humidity
    {
        p10, p20, p30, p40, p50,
        p60, p70, p80, p90, p100
    }

    public class WeatherManager
    {
        static WeatherManager theInstance;

        double windSpeed;

        double windDirection;

        double humidity;

        double altitude;

        double temperature;

        // The weather has changed
        Action weatherChanged = () => { };

        /// <summary>
        /// SetWindSpeed draws its whole-number wind speeds from this generator.
        /// </summary>
        readonly Random random = new Random();

        /// <summary>
        /// The private setters write the fields directly, so building the instance neither calls
        /// SetWeather nor raises the event. The defaults are no wind, direction 0, humidity 50,
        /// altitude 0 and temperature 70.
        /// </summary>
        private WeatherManager()
        {
            Set_Wind_Speed(0);
            Set_Wind_Direction(0);
            Set_Humidity(50);
            Set_Altitude(0);
            Set_Temperature(70);
        }

        public static WeatherManager instance
        {
            get
            {
                if (theInstance == null)
                    theInstance = new WeatherManager();
                return theInstance;
            }
        }

        /// <summary>
        /// Every SetWeather call here passes this value, and no method in this class changes it.
        /// </summary>
        public static double Barometer = 29.92;

        public double WindSpeed
        {
            get { return windSpeed; }
        }

        void Set_Wind_Speed(double value)
        {
            windSpeed = value;
        }

        public double WindDirection
        {
            get { return windDirection; }
        }

        void Set_Wind_Direction(double value)
        {
            windDirection = value;
        }

        public double Humindity
        {
            get { return humidity; }
        }

        void Set_Humidity(double value)
        {
            humidity = value;
        }

        public double Altitude
        {
            get { return altitude; }
        }

        void Set_Altitude(double value)
        {
            altitude = value;
        }

        public double Temperature
        {
            get { return temperature; }
        }

        void Set_Temperature(double value)
        {
            temperature = value;
        }

        /// <summary>
        /// The handlers are forwarded to weatherChanged. That delegate starts as a no-op lambda, so
        /// invoking it with no subscribers does not throw.
        /// </summary>
        public event Action OnWeatherChanged
        {
            add { weatherChanged += value; }
            remove { weatherChanged -= value; }
        }

        /// <summary>
        /// The float is widened to double. The flight manager gets the update, but OnWeatherChanged
        /// is not raised.
        /// </summary>
        public void SetTemp(float temp)
        {
            Set_Temperature(temp);
            CBallFlightManager.GetInstance().SetWeather(Altitude
                , Temperature
                , Humindity
                , Barometer
                , WindSpeed
                , WindDirection
                );
        }

        /// <summary>
        /// Like SetTemp, this pushes the new conditions without notifying OnWeatherChanged
        /// subscribers.
        /// </summary>
        public void SetAltitude(float alt)
        {
            Set_Altitude(alt);
            CBallFlightManager.GetInstance().SetWeather(Altitude
                , Temperature
                , Humindity
                , Barometer
                , WindSpeed
                , WindDirection);
        }

        /// <summary>
        /// Each band picks a random whole number, and Random.Next excludes its upper bound, so
        /// Speed_5_10 gives 5 to 9 and never 10. A value outside the listed cases leaves the speed
        /// unchanged, but the push and the event still happen.
        /// </summary>
        public void SetWindSpeed(WindSpeed speed)
        {
            switch (speed)
            {
                case DalviRel.FlightModel.WindSpeed.Speed_0:
                    Set_Wind_Speed(0);
                    break;

                case DalviRel.FlightModel.WindSpeed.Speed_0_5:
                    Set_Wind_Speed(random.Next(0, 5));
                    break;

                case DalviRel.FlightModel.WindSpeed.Speed_5_10:
                    Set_Wind_Speed(random.Next(5, 10));
                    break;

                case DalviRel.FlightModel.WindSpeed.Speed_10_15:
                    Set_Wind_Speed(random.Next(10, 15));
                    break;

                case DalviRel.FlightModel.WindSpeed.Speed_15_20:
                    Set_Wind_Speed(random.Next(15, 20));
                    break;

                case DalviRel.FlightModel.WindSpeed.Speed_20_25:
                    Set_Wind_Speed(random.Next(20, 25));
                    break;
            }

            CBallFlightManager.GetInstance().SetWeather(Altitude
                , Temperature
                , Humindity
                , Barometer
                , WindSpeed
                , WindDirection);

            // Raised only after the flight manager has the new values.
            weatherChanged();
        }

        public void SetWindDirection(WindDirection direction)
        {
            Set_Wind_Direction(WindDirectionHelper.GetValue(direction));

            CBallFlightManager.GetInstance().SetWeather(Altitude
                , Temperature
                , Humindity
                , Barometer
                , WindSpeed
                , WindDirection);

            weatherChanged();
        }

        public void SetHumidity(Humidity humid)
        {
            // Drops the leading letter of the enum name and parses the rest, so p30 gives "30",
            // which gives humidity 30. The p100 member gives 100.
            Set_Humidity(int.Parse(humid.ToString().Remove(0, 1)));

            CBallFlightManager.GetInstance().SetWeather(Altitude
                , Temperature
                , Humindity
                , Barometer
                , WindSpeed
                , WindDirection);

            weatherChanged();
        }
    }
}
