using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace VelroNo.Agent;

/// <summary>Raised when VelroNo permanently rejects claimed enrollment material.</summary>
internal sealed class EnrollmentRejectedException : Exception
{
    /// <summary>Creates a permanent enrollment rejection.</summary>
    public EnrollmentRejectedException(string message) : base(message)
    {
    }
}

/// <summary>Raised when enrollment authentication cannot be completed.</summary>
internal sealed class EnrollmentAuthenticationException : Exception
{
    /// <summary>Creates an enrollment authentication failure.</summary>
    public EnrollmentAuthenticationException(string message) : base(message)
    {
    }
}

/// <summary>Raised when enrollment is temporarily unavailable.</summary>
internal sealed class EnrollmentTransientException : Exception
{
    /// <summary>Creates a retryable enrollment exception.</summary>
    public EnrollmentTransientException(string message) : base(message)
    {
    }
}
