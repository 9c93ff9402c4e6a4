// Stands in for the host program's plug-in API (Brarovo.Front.Api): exceptions.
using System;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>The host holds no licence for what the plug-in asked for.</summary>
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message) { }
    }

    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message) { }
    }

    public class DeviceNotStartedException : DeviceException
    {
        public DeviceNotStartedException(string message) : base(message) { }
    }
}
