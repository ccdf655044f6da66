// Stand-in for the game's Assembly-CSharp.dll, which is not rebuilt: only what the injection tool looks
// for, and a few texts to translate.
namespace Klei.AI {
	public class Amount : Resource {
	}

	public class AmountInstance {
		public Amount amount { get; set; }
	}
}

public class CrewRationsEntry {
	public Klei.AI.AmountInstance rations;
	public string text;

	public void Refresh() {
		text = "Rations";
		text += rations.amount.Name;
		text += "Rations";
	}
}
