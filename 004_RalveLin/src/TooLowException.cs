/*
 * Exception type for values below an allowed range, derived from OverflowException.
 */
using System;

namespace RalveLin
{
    public class TooLowException
        : OverflowException
    {
        public TooLowException(string s)
            : base(s)
        {
        }

        public TooLowException()
            : base()
        {
        }
    }
}
