using System;

namespace Dravidor.Business
{
    /// <summary>
    /// A DateTime that is written to a datetime2 column of the given precision.
    /// </summary>
    public struct DateTime2
    {
        public DateTime DateTime { get; private set; }
        public DateTime2Precision Precision { get; private set; }

        public DateTime2(DateTime dateTime, DateTime2Precision precision)
            : this()
        {
            this.DateTime = dateTime;
            this.Precision = precision;
        }
    }
}
