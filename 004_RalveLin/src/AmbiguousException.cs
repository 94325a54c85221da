/*
 * Declares an exception carrying only an optional message, with no extra data.
 */
using System;

namespace RalveLin
{
    class AmbiguousException : Exception
    {
        public AmbiguousException() : base()
        {
        }

        public AmbiguousException(string s) : base(s)
        {
        }
    }
}
