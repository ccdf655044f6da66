// Stand-in for the game's Assembly-CSharp-firstpass.dll, which is not rebuilt: only what the injection
// tool looks for, and a few texts to translate.
public class Resource {
	public string Id;
	public string Name;
}

namespace TMPro {
	public class TMP_Text {
		public UnityEngine.Object m_fontAsset;
		public string text;

		public void LoadFontAsset() {
			text = "Loading";
			text += " font";
		}

		public void SetArraySizes() {
			text = "Sizes";
			text += " set";
		}

		public void GenerateTextMesh() {
			text = "Mesh";
			text += " made";
		}
	}
}
