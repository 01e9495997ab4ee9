#pragma warning disable 1591

namespace SonicMateMobileTest {
	
	
	/// <summary>
	/// Машинно-генерируемый класс, содержащий идентификаторы ресурсов.
	/// </summary>
	public class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant {
		
		public Resource() {
		}
	}
}
#pragma warning restore 1591
