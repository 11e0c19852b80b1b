/*
 * Supplies a property's grid category from resources, with an optional prefix such as "1." in
 * front of it. The constructors only record the key, the prefix and the resource type.
 * GetLocalizedString does the lookup through LocalResourceManager and uses PayOneposResources when
 * no type was given.
 */
using System;
using System.ComponentModel;
using Galviren.Devices.PayOnepos;

namespace Galviren.Devices.PayOnepos
{
    internal class LocalizedCategoryAttribute : CategoryAttribute
    {
        private readonly string _resourceName;

        private readonly Type _resourceType;

        private readonly string _prefix = string.Empty;

        public LocalizedCategoryAttribute(string resourceName)
        {
            _resourceName = resourceName;
        }

        public LocalizedCategoryAttribute(string resourceName, Type resourceType)
        {
            _resourceType = resourceType;
            _resourceName = resourceName;
        }

        public LocalizedCategoryAttribute(string prefix, string resourceName)
        {
            _resourceName = resourceName;
            _prefix = prefix;
        }

        public LocalizedCategoryAttribute(string prefix, string resourceName, Type resourceType)
        {
            _resourceType = resourceType;
            _resourceName = resourceName;
            _prefix = prefix;
        }

        /// <summary>
        /// Feeds CategoryAttribute.Category, which asks for the translated text once, when first
        /// read.
        /// </summary>
        protected override string GetLocalizedString(string value)
        {
            // The value passed in by the base class is ignored. Both branches always return a
            // string, so the base class always takes this text, and a missing key shows the bare
            // key name.
            if (_resourceType == null)
            {
                return LocalResourceManager.GetStringOrEmpty(_resourceName, _prefix);
            }

            return LocalResourceManager.GetStringOrEmpty(_resourceName, _prefix, _resourceType);
        }
    }
}
