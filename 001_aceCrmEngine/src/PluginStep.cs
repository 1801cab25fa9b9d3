/*
 * Identifies a plugin step by message and stage for one entity type, so that steps can serve as
 * hash keys. Equality compares only Message and Stage. The hash code also mixes in the entity
 * type's hash code, which is constant for each closed generic type, and substitutes 2 for a null
 * Message, so equal steps always get equal hash codes.
 */
using System.Linq.Expressions;
using Microsoft.Xrm.Sdk;

namespace ace.Crm.Engine
{
    internal sealed class PluginStep<EntityType> where EntityType : Entity
    {
        public PluginStep()
        {
        }

        public string Message { get; set; }

        public int Stage { get; set; }

        private static readonly int _typeHashCode = typeof(EntityType).GetHashCode();

        public override bool Equals(object obj)
        {
            var rValue = false;
            if (obj != null && obj is PluginStep<EntityType>)
            {
                var step = (PluginStep<EntityType>)obj;
                rValue = Stage == step.Stage && Message == step.Message;
            }

            return rValue;
        }

        public override int GetHashCode()
        {
            var rValue = Message != null ? Message.GetHashCode() : 2;
            rValue = rValue ^ _typeHashCode ^ Stage;

            return rValue;
        }
    }
}
