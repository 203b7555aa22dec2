/*
 * Signals that the selected Akuvox API profile is not supported by this firmware.
 */
using System;

internal sealed class AkuvoxEndpointUnavailable : Exception
{
    internal AkuvoxEndpointUnavailable() : base("The selected Akuvox API profile is unavailable on this firmware.") { }
}
