using System;
using System.Reflection;

namespace NBusiness.Utilities
{
    /// <summary>
    /// Helpers for finding types by name.
    /// </summary>
    public static class Reflection
    {
        /// <summary>
        /// Loads the named assembly and finds the type in it.
        /// </summary>
        /// <returns>False where the assembly or the type cannot be loaded.</returns>
        public static bool TryLoadType(string assemblyName, string typeName, out Type type)
        {
            type = null;
            try
            {
                type = Assembly.Load(assemblyName).GetType(typeName);
            }
            catch (Exception)
            {
                // A missing, empty or bad assembly name leaves the type null.
            }
            return type != null;
        }
    }
}
