/*
 * Defines the exceptions raised for allocation problems and dynamic binding failures.
 * ExternalAllocationException derives from AllocationException, so a handler for the base type
 * also catches it, and its message shows the address in hexadecimal.
 */
using System;

namespace Epic.OnlineServices
{
    internal class AllocationException : Exception
    {
        public AllocationException(string message)
            : base(message)
        {
        }
    }

    internal class ExternalAllocationException : AllocationException
    {
        public ExternalAllocationException(IntPtr address, Type type)
            : base(string.Format("Attempting to allocate '{0}' over externally allocated memory at {1}", type, address.ToString("X")))
        {
        }
    }

    internal class DynamicBindingException : Exception
    {
        public DynamicBindingException(string bindingName)
            : base(string.Format("Failed to hook dynamic binding for '{0}'", bindingName))
        {
        }
    }
}
