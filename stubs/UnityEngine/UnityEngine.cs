// Stand-in for the Unity engine's UnityEngine.dll, which is not rebuilt: only the members that ONI.dll
// calls. A bundle is any file that exists, and each asset asked of it is a plain Object of that name.
using System.IO;

namespace UnityEngine {
	public class Object {
		public string name { get; set; }
	}

	public class AssetBundle : Object {
		public static AssetBundle LoadFromFile( string path ) {
			return File.Exists( path ) ? new AssetBundle { name = Path.GetFileName( path ) } : null;
		}

		public Object LoadAsset( string name ) {
			return new Object { name = name };
		}

		public void Unload( bool unloadAllLoadedObjects ) {
		}
	}

	public static class Application {
		// As in a built game: the data folder's StreamingAssets, the data folder being the one above
		// the Managed folder that holds this library.
		public static string streamingAssetsPath => Path.Combine(
			Path.GetDirectoryName( Path.GetDirectoryName( typeof( Application ).Assembly.Location ) ), "StreamingAssets" );
	}
}
