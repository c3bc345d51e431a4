/*
 * Keeps the most recent weather values (altitude, temperature, humidity, barometer, wind speed and
 * wind direction) in one shared instance that is created on first request. SetWeather replaces all
 * six values in a single call, and the read-only properties return them unchanged. Every field
 * reads 0 until SetWeather has run once.
 */
namespace DalviRel.FlightModel
{
    /// <summary>
    /// The flight model's side of the weather: WeatherManager pushes the whole weather here.
    /// </summary>
    public class CBallFlightManager
    {
        /// <summary>
        /// The single shared instance; the private constructor means GetInstance is the only way to
        /// reach it.
        /// </summary>
        static CBallFlightManager theInstance;

        double altitude;

        double temperature;

        double humidity;

        double barometer;

        double windSpeed;

        double windDirection;

        private CBallFlightManager()
        {
        }

        /// <summary>
        /// The first call creates the instance, and every later call returns that same object, so
        /// all callers read and write one set of weather values.
        /// </summary>
        public static CBallFlightManager GetInstance()
        {
            if (theInstance == null)
                theInstance = new CBallFlightManager();
            return theInstance;
        }

        public double Altitude
        {
            get { return altitude; }
        }

        public double Temperature
        {
            get { return temperature; }
        }

        public double Humidity
        {
            get { return humidity; }
        }

        public double Barometer
        {
            get { return barometer; }
        }

        public double WindSpeed
        {
            get { return windSpeed; }
        }

        public double WindDirection
        {
            get { return windDirection; }
        }

        /// <summary>
        /// All six values are overwritten together and stored exactly as passed, with no range
        /// check or unit conversion, so a caller must supply every value even when only one has
        /// changed.
        /// </summary>
        public void SetWeather(double altitude, double temperature, double humidity, double barometer, double windSpeed, double windDirection)
        {
            this.altitude = altitude;
            this.temperature = temperature;
            this.humidity = humidity;
            this.barometer = barometer;
            this.windSpeed = windSpeed;
            this.windDirection = windDirection;
        }
    }
}
