/*
 * Looks up localized strings for the attributes in a given resource type or ResourceManager, or by
 * default in PayOneposResources, always for the current thread's UI culture. The GetStringOrNull
 * overloads return the raw lookup: a missing key gives null, and a null manager gives a "[[name]]"
 * marker. The GetStringOrEmpty overloads turn null into an empty string. With a prefix, they
 * return the prefix plus the text, or the bare resource name when the key is missing.
 */
using System;
using System.Reflection;
using System.Resources;
using Galviren.Devices.PayOnepos.Properties;

namespace Galviren.Devices.PayOnepos
{
    internal class LocalResourceManager
    {
        private static ResourceManager localResource => PayOneposResources.ResourceManager;

        public static string GetStringOrNull(string resourceName, Type resourceType)
        {
            // resourceType must have a static ResourceManager property, public or non-public. If
            // that property's value is not a ResourceManager, the cast yields null and the
            // "[[name]]" marker is returned.
            var resourceManager = resourceType
                    .GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null, null) as ResourceManager;

            return GetStringOrNull(resourceName, resourceManager);
        }

        public static string GetStringOrNull(string resourceName, ResourceManager resourceManager)
        {
            return resourceManager == null
                       ? $"[[{resourceName}]]"
                       : resourceManager.GetString(resourceName, System.Threading.Thread.CurrentThread.CurrentUICulture);
        }

        public static string GetStringOrEmpty(string resourceName, Type resourceType)
        {
            return GetStringOrNull(resourceName, resourceType) ?? string.Empty;
        }

        public static string GetStringOrEmpty(string resourceName, string prefix, Type resourceType)
        {
            string text = GetStringOrNull(resourceName, resourceType);

            if (text != null)
            {
                return prefix + text;
            }

            // A missing key returns the key itself without the prefix. For example, a missing
            // "PayConfigX" with prefix "1." yields "PayConfigX".
            return resourceName;
        }

        public static string GetStringOrEmpty(string resourceName, ResourceManager resourceManager = null)
        {
            // A null manager falls back to PayOneposResources, so this overload never returns the
            // "[[name]]" marker.
            return GetStringOrNull(resourceName, resourceManager ?? localResource) ?? string.Empty;
        }

        public static string GetStringOrEmpty(string resourceName, string prefix, ResourceManager resourceManager = null)
        {
            string text = GetStringOrNull(resourceName, resourceManager ?? localResource);

            if (text != null)
            {
                return prefix + text;
            }

            return resourceName;
        }
    }
}
