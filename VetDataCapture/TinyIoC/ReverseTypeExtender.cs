/*
 * Extension methods on Type that each return the Type property of the same name, so code calling
 * them as methods, such as type.IsClass(), compiles against the property-based reflection API.
 */
using System;
using System.Reflection;

namespace TinyIoC
{
    // Polyfill type extensions to Type that match the method names from .NET 4.0
    // Serves as an alternative to reverting each line.
    static class ReverseTypeExtender
    {
        public static bool IsClass(this Type type)
        {
            return type.IsClass;
        }

        public static bool IsAbstract(this Type type)
        {
            return type.IsAbstract;
        }

        public static bool IsInterface(this Type type)
        {
            return type.IsInterface;
        }

        public static bool IsPrimitive(this Type type)
        {
            return type.IsPrimitive;
        }

        public static bool IsValueType(this Type type)
        {
            return type.IsValueType;
        }

        public static bool IsGenericType(this Type type)
        {
            return type.IsGenericType;
        }

        public static bool IsGenericParameter(this Type type)
        {
            return type.IsGenericParameter;
        }

        public static bool IsGenericTypeDefinition(this Type type)
        {
            return type.IsGenericTypeDefinition;
        }

        /// <summary>
        /// Returns whatever Type.BaseType does, including null for System.Object.
        /// </summary>
        public static Type BaseType(this Type type)
        {
            return type.BaseType;
        }

        /// <summary>
        /// Shares its name with the Assembly type it returns; callers use it as type.Assembly().
        /// </summary>
        public static Assembly Assembly(this Type type)
        {
            return type.Assembly;
        }
    }
}
