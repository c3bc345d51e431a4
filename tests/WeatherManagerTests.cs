/*
 * Each test calls WeatherManager setters, counts OnWeatherChanged raises, and checks that
 * CBallFlightManager then holds all six of WeatherManager's values, not just the one that changed.
 * Both objects keep their state across tests, so each test sets the values it later reads.
 */
using System;
using DalviRel.FlightModel;
using Xunit;

namespace Tests
{
    // WeatherManager and CBallFlightManager are process-wide singletons: every test that uses them
    // stays in this class, so none runs in parallel with another.
    public class WeatherManagerTests
    {
        readonly WeatherManager weather = WeatherManager.instance;
        readonly CBallFlightManager flight = CBallFlightManager.GetInstance();

        /// <summary>
        /// The counter is subscribed only while act runs. Removing it in finally keeps a throwing
        /// act from leaving a handler on the shared event.
        /// </summary>
        int CountEvents(Action act)
        {
            int raised = 0;
            Action count = () => raised++;
            weather.OnWeatherChanged += count;
            try
            {
                act();
            }
            finally
            {
                weather.OnWeatherChanged -= count;
            }
            return raised;
        }

        /// <summary>
        /// Comparing all six values catches a setter that pushed only its own value, because the
        /// flight model would still hold older values for the rest.
        /// </summary>
        void AssertFlightModelHoldsWeather()
        {
            Assert.Equal(weather.Altitude, flight.Altitude);
            Assert.Equal(weather.Temperature, flight.Temperature);
            Assert.Equal(weather.Humindity, flight.Humidity);
            Assert.Equal(WeatherManager.Barometer, flight.Barometer);
            Assert.Equal(weather.WindSpeed, flight.WindSpeed);
            Assert.Equal(weather.WindDirection, flight.WindDirection);
        }

        [Fact]
        public void SetTempAndSetAltitudeReachTheFlightModelWithoutRaisingTheEvent()
        {
            // Humidity is set first to a known value so that the check for 30 shows SetTemp pushed
            // the unchanged humidity along with the temperature.
            weather.SetHumidity(Humidity.p30);

            // SetTemp updates the flight model yet raises no event.
            Assert.Equal(0, CountEvents(() => weather.SetTemp(85)));
            Assert.Equal(85, flight.Temperature);
            Assert.Equal(30, flight.Humidity);
            AssertFlightModelHoldsWeather();

            Assert.Equal(0, CountEvents(() => weather.SetAltitude(5280)));
            Assert.Equal(5280, flight.Altitude);
            Assert.Equal(85, flight.Temperature);
            AssertFlightModelHoldsWeather();
        }

        [Fact]
        public void SetWindSpeedDrawsAWholeSpeedInItsBand()
        {
            // The bounds are inclusive, so the higher number in each band's name is never drawn.
            var bands = new (WindSpeed band, int low, int high)[]
            {
                (WindSpeed.Speed_0, 0, 0),
                (WindSpeed.Speed_0_5, 0, 4),
                (WindSpeed.Speed_5_10, 5, 9),
                (WindSpeed.Speed_10_15, 10, 14),
                (WindSpeed.Speed_15_20, 15, 19),
                (WindSpeed.Speed_20_25, 20, 24),
            };
            foreach (var (band, low, high) in bands)
            {
                // Twenty draws per band make an out-of-range random value likely to show up.
                for (int i = 0; i < 20; i++)
                {
                    Assert.Equal(1, CountEvents(() => weather.SetWindSpeed(band)));
                    Assert.InRange(flight.WindSpeed, low, high);
                    // Comparing a value with its floor checks that the speed is a whole number.
                    Assert.Equal(Math.Floor(flight.WindSpeed), flight.WindSpeed);
                    AssertFlightModelHoldsWeather();
                }
            }
        }

        [Fact]
        public void SetWindDirectionGivesCompassDegrees()
        {
            var degrees = new (WindDirection direction, double degrees)[]
            {
                (WindDirection.NONE, 0),
                (WindDirection.NORTH, 0),
                (WindDirection.NORTH_EAST, 45),
                (WindDirection.EAST, 90),
                (WindDirection.SOUTH_EAST, 135),
                (WindDirection.SOUTH, 180),
                (WindDirection.SOUTH_WEST, 225),
                (WindDirection.WEST, 270),
                (WindDirection.NORTH_WEST, 315),
            };
            foreach (var (direction, expected) in degrees)
            {
                Assert.Equal(1, CountEvents(() => weather.SetWindDirection(direction)));
                Assert.Equal(expected, flight.WindDirection);
                AssertFlightModelHoldsWeather();
            }

            // Fifty draws check that RANDOM stays within 0 to 359 and gives whole degrees.
            for (int i = 0; i < 50; i++)
            {
                Assert.Equal(1, CountEvents(() => weather.SetWindDirection(WindDirection.RANDOM)));
                Assert.InRange(flight.WindDirection, 0, 359);
                Assert.Equal(Math.Floor(flight.WindDirection), flight.WindDirection);
                AssertFlightModelHoldsWeather();
            }
        }

        [Fact]
        public void SetHumidityTakesTheNumberFromItsName()
        {
            foreach (Humidity humid in Enum.GetValues<Humidity>())
            {
                Assert.Equal(1, CountEvents(() => weather.SetHumidity(humid)));
                // The value is the enum's position plus one, times ten. For example, p70 at
                // position 6 gives (6 + 1) * 10 = 70.
                Assert.Equal(((int)humid + 1) * 10, flight.Humidity);
                AssertFlightModelHoldsWeather();
            }
        }

        [Fact]
        public void BarometerReachesTheFlightModelOnTheNextSetterCall()
        {
            try
            {
                weather.SetTemp(70);
                // Assigning the static Barometer raises no event and pushes nothing, so the flight
                // model still holds the 29.92 that SetTemp sent.
                WeatherManager.Barometer = 30.50;
                Assert.Equal(29.92, flight.Barometer);

                weather.SetWindDirection(WindDirection.EAST);
                Assert.Equal(30.50, flight.Barometer);
            }
            finally
            {
                // Restoring 29.92 keeps the assumption behind the first barometer check true the
                // next time this test runs.
                WeatherManager.Barometer = 29.92;
            }
        }
    }
}
