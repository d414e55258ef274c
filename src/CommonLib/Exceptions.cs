/*
 * Exception types with no members of their own, so callers tell failures apart by type alone.
 */
using System;

namespace CommonLib
{
    public class ParsingException : Exception { }

    public class LoginException : Exception { }

    public class NeedLoginException : Exception { }

    public class RegionException : Exception { }
}
