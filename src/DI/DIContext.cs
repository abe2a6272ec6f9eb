using System.Collections.Generic;
using Encore.DAL;

namespace Encore.DI
{
    /// <summary>
    /// Holds the one shared object of each name that the library looks up.
    /// </summary>
    public static class DIContext
    {
        private static readonly Dictionary<string, object> objects = new Dictionary<string, object>
        {
            { "PatientRecalculationDataAccess", new PatientRecalculationDataAccess() },
            { "TherapyDeviceDataAccess", new TherapyDeviceDataAccess() }
        };

        /// <summary>
        /// The object registered under name; an unknown name throws a KeyNotFoundException.
        /// </summary>
        public static object GetObject(string name)
        {
            return objects[name];
        }
    }
}
