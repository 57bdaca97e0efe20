namespace Diktiergeraet.Service.Http;

/// <summary>Time of the first response-body write, in milliseconds, if one has been recorded.</summary>
internal interface IFirstByteTiming
{
    /// <summary>
    /// Null until a body write has been recorded; a request that writes no body keeps it null.
    /// </summary>
    long? FirstByteMilliseconds { get; }
}
