namespace Dravidor.Business
{
    /// <summary>
    /// Precision of a datetime2 column: the value is the number of fractional digits.
    /// </summary>
    public enum DateTime2Precision
    {
        Seconds,
        Milliseconds100,
        Milliseconds10,
        Milliseconds,
        Microseconds100,
        Microseconds10,
        Microseconds,
        Nanoseconds
    }
}
