/*
 * Holds an angle given in degrees together with its radian value, worked out once at construction
 * by dividing by 180/π; 90 degrees gives about 1.5708 radians.
 */
namespace BrataTia
{

    public class Angle
    {
        // Fields
        private float _degrees;
        private double _rad;

        // Methods
        public Angle(float degrees)
        {
            _degrees = degrees;
            _rad = degrees * 1d / _GradToRad;

        }

        // Properties
        public double Radians
        {
            get { return this._rad; }
        }

        public float Degrees
        {
            get { return this._degrees; }
        }


        static double _GradToRad = (180 / System.Math.PI);
    }
}
