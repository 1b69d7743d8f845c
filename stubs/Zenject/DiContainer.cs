// Replacement for Zenject's field injection (InjectAttribute, DiContainer), which no registry serves.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zenject
{
    /// <summary>
    /// Marks a field that the container fills.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class InjectAttribute : Attribute
    {
    }

    /// <summary>
    /// Holds instances by contract type and injects them into objects.
    /// </summary>
    public class DiContainer
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        /// <summary>
        /// Binds an instance to its contract type.
        /// </summary>
        public void BindInstance<TContract>(TContract instance)
        {
            instances[typeof(TContract)] = instance;
        }

        /// <summary>
        /// Sets each [Inject] field of the object, readonly and private ones included, to the instance bound for its type.
        /// </summary>
        public void Inject(object injectable)
        {
            for (Type type = injectable.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(InjectAttribute)))
                    {
                        field.SetValue(injectable, instances[field.FieldType]);
                    }
                }
            }
        }
    }
}
