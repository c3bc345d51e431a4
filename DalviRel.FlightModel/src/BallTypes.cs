/*
 * Lists the ball kinds the flight model can simulate, and a trajectory sample that pairs a 3D
 * position with its time.
 */
using System.Numerics;

namespace DalviRel.FlightModel
{
    public enum BALL_TYPE
    {
        NormalTrajGolfBall = 0,
        RangeGolfBall,
        HiTrajGolfBall,
        LoTrajGolfBall,
        Baseball,
        RubberBaseball,
        CorkSoftball,
        Softball,
        NoBall,
    }

    public struct TFlightPoint
    {
        public Vector3 location;
        public float time;
    };

}
