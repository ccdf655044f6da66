/*
 * Calls the translation library directly in the test process for text lookup, Concat, the
 * key-value file reader and font loading. Debug mode is checked by running the example program
 * under Mono, steering it only through files in its working folder and its standard input and
 * output.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using ONI;
using UnityEngine;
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
		// The number 100 comes out unchanged after the translated Calories.
		Assert.Equal( "卡路里100", OniTanslateCore.Concat( "Calories", 100 ) );
	}

	[Fact]
	public void KeyValueReadFollowsTheFileRules() {
		// The rules these lines show are that the last -@#-> splits key from value, \n and \t
		// escapes become real breaks and tabs, an empty value maps the text to itself, and a line
		// without the marker is skipped. By default the first of two duplicate keys wins.
		const string lines = "a-@#->b-@#->c\nline\\nbreak\\ttab-@#->x\\ny\nSame-@#->\nSame-@#->other\nno marker\nFirst-@#->1\nFirst-@#->2";
		var read = new KeyValueRead( null );

		read.Reload( new StreamReader( new MemoryStream( Encoding.UTF8.GetBytes( lines ) ) ) );
		Assert.Equal( new Dictionary<string, string> {
			[ "a-@#->b" ] = "c", [ "line\nbreak\ttab" ] = "x\ny", [ "Same" ] = "Same", [ "First" ] = "1"
		}, read.Kv );

		// With the second argument set, later lines replace earlier ones, so Same now maps to
		// other.
		read.Reload( new StreamReader( new MemoryStream( Encoding.UTF8.GetBytes( lines ) ) ), true );
		Assert.Equal( "other", read.Kv[ "Same" ] );
	}

	[Fact]
	public void LoadFontLoadsMsyhFromTheBundleOnce() {
		// LoadFromFile only needs a file named font to exist in StreamingAssets, and its contents
		// don't matter.
		Directory.CreateDirectory( Application.streamingAssetsPath );
		File.WriteAllText( Path.Combine( Application.streamingAssetsPath, "font" ), "" );

		var font = OniTanslateCore.LoadFont();

		Assert.Equal( "msyh", font.name );
		// A second call that names msyh and Object explicitly gets the very same object back, so
		// the font is loaded only once.
		Assert.Same( font, OniTanslateCore.LoadFont( "msyh", typeof( Object ) ) );
	}

	[Fact]
	public void DebugModeReloadsTheLocalTableAndExportsUnknownTextsButNotBlackListedOnes() {
		// The example's working folder holds debug.txt, which turns on debug mode, the local table
		// oni.txt and the blacklist oni_black.txt.
		var folder = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
		Directory.CreateDirectory( folder );
		File.WriteAllText( Path.Combine( folder, "debug.txt" ), "" );
		File.WriteAllText( Path.Combine( folder, "oni.txt" ), "Hello-@#->Hallo\n" );
		File.WriteAllText( Path.Combine( folder, "oni_black.txt" ), "Skip me-@#->\n" );
		var example = ToolTests.Start( Path.Combine( ToolTests.Bin, "ONIExample.exe" ), folder );

		// The table may not be read yet when the program starts, so Hello is sent every 100 ms, up
		// to 50 times, until a reply differs from it.
		string line = "Hello";
		for ( int i = 0; line == "Hello" && i < 50; i++ ) {
			Thread.Sleep( 100 );
			example.StandardInput.WriteLine( "Hello" );
			line = example.StandardOutput.ReadLine();
		}
		Assert.Equal( "Hallo", line );
		// Of these three lines only Not found should be exported: Skip me is on the blacklist and
		// Hallo is a translation in the table.
		example.StandardInput.WriteLine( "Skip me\nNot found\nHallo" );
		var exported = Path.Combine( folder, "oni_notfound.txt" );
		// The export may lag behind the replies, so the file is polled for up to 15 seconds (150 ×
		// 100 ms) before the process is killed.
		for ( int i = 0; i < 150 && !File.ReadAllText( exported ).Contains( "Not found" ); i++ )
			Thread.Sleep( 100 );
		example.Kill();

		var texts = File.ReadAllText( exported );
		Assert.Contains( "Not found", texts );
		Assert.DoesNotContain( "Skip me", texts );
		Assert.DoesNotContain( "Hallo", texts );
	}
}
