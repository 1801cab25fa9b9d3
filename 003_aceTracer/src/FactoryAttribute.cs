/*
 * Class-level attribute that names a factory type; the type is stored unchecked, may be null, and
 * can be replaced later.
 */
using System;

namespace ace.Tracer {
    [AttributeUsage(AttributeTargets.Class)]
    public class FactoryAttribute : Attribute {
        private Type _factoryType;

        public FactoryAttribute(Type factoryType) {
            _factoryType = factoryType;
        }

        public Type FactoryType {
            get { return _factoryType; }
            set { _factoryType = value; }
        }
    }
}
