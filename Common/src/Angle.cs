namespace Common;

//Having a custom data type that stores an angle as a double value (always positive),
//and allows it to be set to a negative value, and stored actually as the equivalent
//positive angle value is useful.
public class Angle
{
    private double _actualValue;

    //Converts a degree angle into a radian angle
    private const double DegToRad =
        Math.PI / (180);
    public Angle(double angle)
    {
        Value = angle;
    }

    //Gets the angle as a value in radians.
    public double GetRad()
    {
        return Value * DegToRad;
    }

    public static double GetRad(Angle angle)
    {
        return angle.GetRad();
    }

    public static double GetRadRaw(double degrees)
    {
        // The remainder keeps the sign of degrees, so -30 % 360 is -30 and needs 360 added to give
        // 330.
        double angle = degrees % 360;
        if(angle < 0)
            angle += 360;
        return angle * DegToRad;
    }

    //Sets the angle as the value in radians specified by the value parameter.
    public void SetRad(double value)
    {
        Value = (value) / DegToRad;
    }
    
    public static implicit operator Angle(double d)
        => new Angle(d);
    /// <summary>
    /// Returns normalized degrees, so 370 converted in comes back as 10.
    /// </summary>
    public static implicit operator double(Angle a)
        => a.Value;

    //Gets the angle, in degrees.
    private double Value
    {
        get => _actualValue;
        set
        {
            //ensure that it's positive
            _actualValue = value;
            // Adds 360 per pass, so -750 becomes 330 after three passes; the remainder below maps
            // 360 or more into range, as 370 to 10.
            while (_actualValue < (double)0)
            {
                _actualValue += 360;
            }

            //make sure it is between 0 and 360
            _actualValue %= 360;
        }
    }

    public override string ToString()
    {
        return Value.ToString();
    }
}
