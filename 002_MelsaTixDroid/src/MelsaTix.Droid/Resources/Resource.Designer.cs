#pragma warning disable 1591

namespace MelsaTix.Droid {
	
	
	/// <summary>
	///  Class containing all of the Android resource references
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.1.111")]
	public partial class Resource {
		static Resource() {
			Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
	}
}
