/*
 * Supplies a property's grid description from resources, looked up again on every read of
 * Description for the current UI culture. It uses the given resource type, or PayOneposResources
 * when none was given.
 */
using System;
using System.ComponentModel;
using Galviren.Devices.PayOnepos;

namespace Galviren.Devices.PayOnepos
{
    internal class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private readonly string _resourceName;

        private readonly Type _resourceType;

        public LocalizedDescriptionAttribute(string resourceName)
        {
            _resourceName = resourceName;
        }

        public LocalizedDescriptionAttribute(string resourceName, Type resourceType)
        {
            _resourceType = resourceType;
            _resourceName = resourceName;
        }

        public override string Description
        {
            get
            {
                // Unlike the category and display-name attributes, this takes no prefix, and a
                // missing key gives an empty description instead of the key.
                if (_resourceType == null)
                {
                    return LocalResourceManager.GetStringOrEmpty(_resourceName);
                }

                return LocalResourceManager.GetStringOrEmpty(_resourceName, _resourceType);
            }
        }
    }
}
