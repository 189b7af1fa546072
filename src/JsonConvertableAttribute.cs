using System;

namespace CalveVia.Client
{
    // an assembly's registration of a JSON type name for one of its types (Utilities.ProcessAssemblyAttributes)
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public abstract class JsonConvertableAttribute : Attribute
    {
        /// <summary>
        /// Each subclass pairs a JSON type name with its implementing type. AllowMultiple lets one
        /// assembly declare several pairs.
        /// </summary>
        protected JsonConvertableAttribute(string typeNameString, Type implementor)
        {
            TypeNameString = typeNameString;
            Implementor = implementor;
        }

        public string TypeNameString { get; }

        public Type Implementor { get; }
    }
}
