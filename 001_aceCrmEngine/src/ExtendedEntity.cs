/*
 * Entity base type that adds an overridable IsValid hook, which by default reports every instance
 * as valid.
 */
using Microsoft.Xrm.Sdk;

namespace ace.Crm.Engine
{
	public class ExtendedEntity : Entity
	{
		public virtual bool IsValid()
		{
			return true;
		}
	}
}
