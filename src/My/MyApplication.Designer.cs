#pragma warning disable 1591

namespace VALBEZA.Data.Common.My {
	
	/// <summary>
	/// This class surfaces common application settings and startup
	///events that can be handled by your application's code.
	/// </summary>
	[
		global::System.ComponentModel.EditorBrowsable(
			global::System.ComponentModel.EditorBrowsableState.Never),
		global::System.CodeDom.Compiler.GeneratedCodeAttribute(
			"MyTemplate", "8.0.0.0")]
	internal class MyApplication : global::Microsoft.VisualBasic.ApplicationServices.ApplicationBase {
		
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		public MyApplication() {
		}
	}
}

#pragma warning restore 1591
