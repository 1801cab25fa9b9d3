using System;
using Microsoft.Xrm.Sdk;

namespace ace.Crm.Engine
{
	/// <summary>
	/// Defines a crm context for a given <see cref="Entity"/> type
	/// </summary>
	public interface IContext<EntityType> : IContext, ICrmContext, IDisposable
	{
		/// <summary>Gets the current plugin's execution context</summary>
		IPluginExecutionContext ExecutionContext { get; }
		
		/// <summary>Gets current target of the context</summary>
		EntityType Target { get; }

		/// <summary>Determines whether one of the given attributes changed in the current context</summary>
		/// <param name="attributes">The attributes to check.</param>
		bool HasAttributeChanged(params string[] attributes);
	
		/// <summary>Determines whether all of the given attributes changed in the current context</summary>
		/// <param name="attributes">The attributes to check.</param>
		bool HaveAllAttributesChanged(params string[] attributes);

		/// <summary>Gets a merged image with the following values:
		///		- if message is create: create with target values
		///		- if message is update: pre image with updated values from target
		///		- if message is delete: pre image
		///		- OR: the calculated post image
		/// </summary>
		EntityType GetCalculatedPostImage();

		/// <summary>Creates a new object of type <typeparamref name="EntityType"/> with changed values from execution context only</summary>
		EntityType GetChangedTarget();

		/// <summary>Gets the calculated post image of the current context</summary>
		EntityType GetPostImage();

		/// <summary>Gets a post image with custom alias (not defined in the execution context)</summary>
		/// <param name="imageName">Name of the image.</param>
		EntityType GetPostImage(string imageName);

		/// <summary>Gets the calculated pre image of the current context</summary>
		EntityType GetPreImage();

		/// <summary>Gets a pre image with custom alias (not defined in the execution context)</summary>
		/// <param name="imageName">Name of the image.</param>
		EntityType GetPreImage(string imageName);

		/// <summary>Updates the target object in the current execution context</summary>
		/// <param name="entity">The new values for the target object.</param>
		void UpdateTargetObject(EntityType entity);
	}
}
