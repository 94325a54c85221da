/*
 * Exception type for values above an allowed range, derived from OverflowException.
 */
using System;

namespace RalveLin
{
    public class TooHighException
        : OverflowException
    {
        public TooHighException(string s)
            : base(s)
        {
        }

        public TooHighException()
            : base()
        {
        }
    }
}
