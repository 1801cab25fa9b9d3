namespace ace.Crm.Engine.Tracing
{
	/// <summary>
	/// Defines the type of a trace message
	/// </summary>
	public enum MessageType : uint
	{
		/// <summary>an error message</summary>
		Error = 0,

		/// <summary>a warning message</summary>
		Warning = 1,

		/// <summary>an info message</summary>
		Info = 2,

		/// <summary>a question message</summary>
		Question = 3,

		/// <summary>a success message</summary>
		Success = 4,

		/// <summary>a party message</summary>
		Party = 5,

		/// <summary>a nuke message</summary>
		Nuke = 6,

		/// <summary>a value message</summary>
		Value = 7,

		/// <summary>a scope message</summary>
		Scope = 8,
	}
}
