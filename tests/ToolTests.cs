/*
 * Builds a fresh game folder in the temp directory and runs the injection tool from its tool
 * folder under Mono. The rewritten libraries are then read back with Mono.Cecil. Texts lists a
 * method's string literals in order, which shows which ones the import file replaced.
 * AssertPatched checks the structural changes: Refresh reads Id instead of Name, and three
 * TMP_Text methods load the font into m_fontAsset first. Each test makes its own game folder, so
 * tests cannot see one another's results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

public class ToolTests {
	/// <summary>
	/// The test output folder, from which the built libraries, tool, example and font file are
	/// copied.
	/// </summary>
	public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

	// A fresh stand-in game with the tool's files in its folder "tool"; returns the game folder.
	private static string NewGame() {
		// The layout is that of an installed game: the exe at the root, libraries in
		// OxygenNotIncluded_Data/Managed and an empty StreamingAssets folder beside them. An empty
		// exe file is enough for the tool to find the game.
		var game = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
		var managed = Path.Combine( game, "OxygenNotIncluded_Data", "Managed" );
		Directory.CreateDirectory( managed );
		Directory.CreateDirectory( Path.Combine( game, "OxygenNotIncluded_Data", "StreamingAssets" ) );
		Directory.CreateDirectory( Path.Combine( game, "tool" ) );
		File.WriteAllText( Path.Combine( game, "OxygenNotIncluded.exe" ), "" );
		foreach ( var file in new[] { "Assembly-CSharp.dll", "Assembly-CSharp-firstpass.dll", "UnityEngine.dll" } )
			File.Copy( Path.Combine( Bin, file ), Path.Combine( managed, file ) );
		// The tool gets its own copies of these files, and a run places ONI.dll in Managed and the
		// font in StreamingAssets.
		foreach ( var file in new[] { "ONIStandaloneInjection.exe", "ONI.dll", "UnityEngine.dll", "Mono.Cecil.dll", "font" } )
			File.Copy( Path.Combine( Bin, file ), Path.Combine( game, "tool", file ) );
		return game;
	}

	// Starts a program under Mono as its users do, from the given working folder.
	public static Process Start( string exe, string folder ) {
		// MONO_IOMAP=all lets Mono match paths regardless of case and backslashes, and LANG
		// together with the UTF-8 output encoding keeps Chinese text intact across the pipe.
		var info = new ProcessStartInfo( "mono", exe ) {
			WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true,
			RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
		};
		info.EnvironmentVariables[ "MONO_IOMAP" ] = "all";
		info.EnvironmentVariables[ "LANG" ] = "C.UTF-8";
		return Process.Start( info );
	}

	private static string RunTool( string folder ) {
		var process = Start( "ONIStandaloneInjection.exe", folder );
		// Output is read to the end before waiting, because waiting first could block forever once
		// the pipe buffer fills.
		var output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		return output;
	}

	/// <summary>
	/// Reads the library afresh from the game's Managed folder, so it sees what the last tool run
	/// wrote, and First throws if the type or method is absent.
	/// </summary>
	private static MethodDefinition Method( string game, string library, string type, string method ) {
		return AssemblyDefinition.ReadAssembly( Path.Combine( game, "OxygenNotIncluded_Data", "Managed", library ) )
			.MainModule.Types.First( t => t.Name == type ).Methods.First( m => m.Name == method );
	}

	private static string[] Texts( MethodDefinition method ) {
		return method.Body.Instructions.Where( i => i.OpCode == OpCodes.Ldstr ).Select( i => (string)i.Operand ).ToArray();
	}

	private static void AssertPatched( string game ) {
		var refresh = Method( game, "Assembly-CSharp.dll", "CrewRationsEntry", "Refresh" );
		// Refresh must now read Resource::Id where it used to read Name.
		Assert.Contains( refresh.Body.Instructions, i => ( i.Operand as FieldReference )?.FullName == "System.String Resource::Id" );
		Assert.DoesNotContain( refresh.Body.Instructions, i => ( i.Operand as FieldReference )?.FullName == "System.String Resource::Name" );
		foreach ( var name in new[] { "LoadFontAsset", "SetArraySizes", "GenerateTextMesh" } ) {
			var instructions = Method( game, "Assembly-CSharp-firstpass.dll", "TMP_Text", name ).Body.Instructions;
			// Each method must start with ldarg.0, a call to LoadFont and an access to
			// m_fontAsset, so the font is in place before the original body runs. Exactly one such
			// call shows that a second run did not add the prologue again.
			Assert.Equal( OpCodes.Ldarg_0, instructions[ 0 ].OpCode );
			Assert.Equal( "UnityEngine.Object ONI.OniTanslateCore::LoadFont()", ( instructions[ 1 ].Operand as MethodReference )?.FullName );
			Assert.Equal( "m_fontAsset", ( instructions[ 2 ].Operand as FieldReference )?.Name );
			Assert.Single( instructions, i => i.OpCode == OpCodes.Call && i.Operand == instructions[ 1 ].Operand );
		}
	}

	[Fact]
	public void ImportsTextsCopiesFilesAndPatchesOnceOverTwoRuns() {
		var game = NewGame();
		// Each key gives namespace, type and method, then <.>, the literal and its occurrence in
		// that method, so Rations_0 and Rations_1 are the first and second Rations. An empty
		// value, as for Sizes_0, leaves the text unchanged.
		File.WriteAllText( Path.Combine( game, "tool", "oniImport.txt" ),
			".CrewRationsEntry.Refresh<.>Rations_0-@#->口粮\n.CrewRationsEntry.Refresh<.>Rations_1-@#->口粮二\n"
			+ "TMPro.TMP_Text.LoadFontAsset<.>Loading_0-@#->加载\nTMPro.TMP_Text.SetArraySizes<.>Sizes_0-@#->\n" );

		// Two runs check that a second pass neither translates again nor doubles the patches.
		RunTool( Path.Combine( game, "tool" ) );
		RunTool( Path.Combine( game, "tool" ) );

		Assert.Equal( new[] { "口粮", "口粮二" }, Texts( Method( game, "Assembly-CSharp.dll", "CrewRationsEntry", "Refresh" ) ) );
		// The literal " font" has no entry in the import file, so it stays.
		Assert.Equal( new[] { "加载", " font" }, Texts( Method( game, "Assembly-CSharp-firstpass.dll", "TMP_Text", "LoadFontAsset" ) ) );
		Assert.Equal( new[] { "Sizes", " set" }, Texts( Method( game, "Assembly-CSharp-firstpass.dll", "TMP_Text", "SetArraySizes" ) ) );
		Assert.True( File.Exists( Path.Combine( game, "OxygenNotIncluded_Data", "Managed", "ONI.dll" ) ) );
		Assert.True( File.Exists( Path.Combine( game, "OxygenNotIncluded_Data", "StreamingAssets", "font" ) ) );
		AssertPatched( game );
	}

	[Fact]
	public void WithoutImportFileTextsStayAndPatchesAreStillMade() {
		var game = NewGame();

		RunTool( Path.Combine( game, "tool" ) );

		// Without oniImport.txt both literals keep their English text.
		Assert.Equal( new[] { "Rations", "Rations" }, Texts( Method( game, "Assembly-CSharp.dll", "CrewRationsEntry", "Refresh" ) ) );
		AssertPatched( game );
	}

	[Fact]
	public void WithoutGameItSaysSoAndWritesNothing() {
		var game = NewGame();
		File.Delete( Path.Combine( game, "OxygenNotIncluded.exe" ) );
		// The full file list from before the run is compared with the list after it, which shows
		// that nothing was created.
		var before = Directory.GetFiles( game, "*", SearchOption.AllDirectories );

		// The tool must report in its output that the game is missing.
		Assert.Contains( "错误.找不到ONI", RunTool( Path.Combine( game, "tool" ) ) );
		Assert.Equal( before, Directory.GetFiles( game, "*", SearchOption.AllDirectories ) );
	}
}
