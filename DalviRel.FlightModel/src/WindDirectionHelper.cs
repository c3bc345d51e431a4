/*
 * Turns a WindDirection value into compass degrees, counted clockwise from 0 at north in steps of
 * 45.
 */
using System;

namespace DalviRel.FlightModel
{
    public static class WindDirectionHelper
    {
        /// <summary>
        /// One generator, seeded once and shared by every call; only the RANDOM case uses it.
        /// </summary>
        static readonly Random random = new Random();

        /// <summary>
        /// The direction in compass degrees; NONE gives 0 and RANDOM a whole degree from 0 to 359.
        /// </summary>
        public static double GetValue(WindDirection direction)
        {
            switch (direction)
            {
                case WindDirection.RANDOM:
                    // The upper bound of Next is exclusive, so the result is a whole number from 0
                    // to 359 and never 360.
                    return random.Next(0, 360);

                case WindDirection.NORTH_EAST:
                    return 45;

                case WindDirection.EAST:
                    return 90;

                case WindDirection.SOUTH_EAST:
                    return 135;

                case WindDirection.SOUTH:
                    return 180;

                case WindDirection.SOUTH_WEST:
                    return 225;

                case WindDirection.WEST:
                    return 270;

                case WindDirection.NORTH_WEST:
                    return 315;

                // NORTH also ends up here, together with any value that has no case of its own.
                default:
                    return 0;
            }
        }
    }
}
