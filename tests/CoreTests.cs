using ONI;
using Xunit;

public class CoreTests {
	[Fact]
	public void TextTranslatesFromTheBuiltInTableAndLeavesUnknownTexts() {
		Assert.Equal( "氧气", OniTanslateCore.Text( "Oxygen" ) );
		Assert.Equal( "No such text", OniTanslateCore.Text( "No such text" ) );
	}

	[Fact]
	public void ConcatJoinsTheTranslatedParts() {
		Assert.Equal( "氧气: 食物", OniTanslateCore.Concat( "Oxygen", ": ", "Food" ) );
		Assert.Equal( "卡路里100", OniTanslateCore.Concat( "Calories", 100 ) );
	}
}
