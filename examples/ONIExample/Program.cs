using System;

using ONI;

namespace ONIExample {
	/// <summary>
	/// Plays the patched game's part: translates each line typed, then shows one Concat and the font's name.
	/// </summary>
	internal class Program {
		private static void Main() {
			while ( Console.ReadLine() is string line ) {
				Console.WriteLine( OniTanslateCore.Text( line ) );
			}
			Console.WriteLine( OniTanslateCore.Concat( "Food", ": ", 1000, " kcal" ) );
			Console.WriteLine( OniTanslateCore.LoadFont().name );
		}
	}
}
