/*
 * Returns true for any non-null reference, so callers can test for null as an extension call.
 */
using System;

namespace calbelor.common.ObjectExtensions
{
    public static class ObjectExtension
    {
        public static bool IsNotNull(this Object source)
        {
            if(source != null)
            {
                return true;
            }
            return false;
        }
    }
}
