/*
 * Holds one MyComputer instance, created once at type initialization and returned by the Computer
 * property. Its attributes hide the class from editor browsing and keep the debugger from stepping
 * into the getter.
 */
namespace LorveDex.My
{
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "10.0.0.0")]
	internal static class MyProject
	{
		private static readonly MyComputer m_Computer = new MyComputer();

		internal static MyComputer Computer
		{
			[global::System.Diagnostics.DebuggerHidden()]
			get
			{
				return m_Computer;
			}
		}
	}
}
