using System;
using System.ComponentModel;
using Galviren.Devices.PayOnepos;

namespace Galviren.Devices.PayOnepos
{
    /// <summary>
    /// Supplies a property's grid label from resources, looked up again on every read of
    /// DisplayName for the current UI culture. The prefix is stored only by the constructor that
    /// takes no resource type.
    /// </summary>
    internal class LocalizedDisplayNameAttribute : DisplayNameAttribute
    {
        private readonly string _resourceName;

        private readonly Type _resourceType;

        private readonly string _prefix = string.Empty;

        public LocalizedDisplayNameAttribute(string resourceName)
        {
            _resourceName = resourceName;
        }

        public LocalizedDisplayNameAttribute(string resourceName, Type resourceType)
        {
            _resourceType = resourceType;
            _resourceName = resourceName;
        }

        public LocalizedDisplayNameAttribute(string prefix, string resourceName)
        {
            _resourceName = resourceName;
            _prefix = prefix;
        }

        public override string DisplayName
        {
            get
            {
                // Without a type, the lookup goes through the prefix overload on
                // PayOneposResources, so a missing key shows the key itself. With a type, the
                // prefix is skipped and a missing key gives an empty label.
                if (_resourceType == null)
                {
                    return LocalResourceManager.GetStringOrEmpty(_resourceName, _prefix);
                }

                return LocalResourceManager.GetStringOrEmpty(_resourceName, _resourceType);
            }
        }
    }
}
