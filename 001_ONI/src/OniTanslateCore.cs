/*
 * Translates game text through a key-to-translation table and loads a font asset on demand.
 * OniTanslateCore looks up each string in a shared SaveAndLoadHelpOni instance and returns the
 * original text when no entry exists. The translation table is parsed by KeyValueRead from a text
 * resource of "key-@#->value" lines. A background thread runs every ten seconds; while debug.txt
 * exists, it writes the untranslated strings to a file and reloads the table from a disk file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

namespace ONI {
	public class OniTanslateCore {
		/// <summary>
		/// Created once with the type, so the first translation call loads the table and starts the
		/// background thread.
		/// </summary>
		private static readonly SaveAndLoadHelpOni Oni = new SaveAndLoadHelpOni ();

		private OniTanslateCore () {
		}

		public static string Text( string str ) {
			return Oni.GetString( str );
		}

		private static string[] Text( params string[] values ) {
			return (from obj in values
				select Oni.GetString( obj )).ToArray();
		}

		/// <summary>
		/// Only string elements are translated; any other object passes through unchanged.
		/// </summary>
		private static object[] Text( params object[] values ) {
			return (from obj in values
					select (obj is string s)?Oni.GetString( s ): obj).ToArray();
		}

		public static string Concat( params string[] values ) {
			return string.Concat( Text( values ) );
		}

		public static string Concat( params object[] args ) {
			return string.Concat( Text( args ) );
		}


		public static string Concat( object arg0 ) {
			return string.Concat( Text( arg0 ) );
		}

		public static string Concat( string str0, string str1 ) {
			return Text( str0 ) + Text( str1 );
		}

		public static string Concat( object arg0, object arg1 ) {
			// Each argument goes through the params object[] overload as a one-element array, and
			// [0] takes its translated or unchanged value back out.
			return string.Concat( Text( arg0 )[ 0 ], Text( arg1 )[ 0 ] );
		}

		public static string Concat( string str0, string str1, string str2 ) {
			return Text( str0 ) + Text( str1 ) + Text( str2 );
		}

		public static string Concat( object arg0, object arg1, object arg2 ) {
			return string.Concat( Text( arg0 )[ 0 ], Text( arg1 )[ 0 ], Text( arg2 )[ 0 ] );
		}

		public static string Concat( string str0, string str1, string str2, string str3 ) {
			return Text( str0 ) + Text( str1 ) + Text( str2 ) + Text( str3 );
		}


		private static UnityEngine.Object _msyh = null;

		/// <summary>
		/// Both arguments are ignored; every call returns the same cached asset.
		/// </summary>
		public static UnityEngine.Object LoadFont( string s, Type t ) {
			return LoadFont();
		}

		public static UnityEngine.Object LoadFont() {
			if ( _msyh == null ) {
				var assetBundle = AssetBundle.LoadFromFile( Path.Combine( Application.streamingAssetsPath, "font" ) );
				// The bundle is unloaded with false, so the loaded asset stays in memory and
				// remains usable from the cache.
				_msyh = assetBundle.LoadAsset( "msyh" );
				assetBundle.Unload( false );
			}
			return _msyh;
		}
	}

	public class KeyValueRead {
		/// <summary>
		/// Both groups are greedy, so a line splits at the last separator: "a-@#-&gt;b-@#-&gt;c"
		/// gives key "a-@#-&gt;b" and value "c".
		/// </summary>
		private static readonly Regex Reg = new Regex( "(.*)-@#->(.*)",
			RegexOptions.Compiled );

		private readonly string _path;

		public KeyValueRead( string path ) {
			this._path = path;
		}

		public Dictionary<string, string> Kv { get; private set; } = new Dictionary<string, string>();

		public void Reload( StreamReader reader = null, bool skipempty = false ) {
			var dictionary = new Dictionary<string, string>();
			// A reader passed in by the caller is also disposed when this block ends.
			using ( reader ?? ( reader = new StreamReader( this._path, System.Text.Encoding.UTF8 ) ) ) {
				while ( reader.ReadLine() is string str ) {
					var match = Reg.Match( str );
					if ( match.Success ) {
						var key = match.Groups[ 1 ].Value.Replace( "\\n", "\n" ).Replace( "\\t", "\t" );
						var value = match.Groups[ 2 ].Value.Replace( "\\n", "\n" ).Replace( "\\t", "\t" );
						// An empty value is either skipped or maps the key to itself, so the text
						// is left untranslated.
						if ( string.IsNullOrEmpty( value ) ) {
							if ( skipempty )
								continue;
							value = key;
						}
						// When a key repeats, the first occurrence wins.
						if ( !dictionary.ContainsKey( key ) )
							dictionary.Add( key, value );
					}
					if ( reader.EndOfStream )
						break;
				}
			}
			// The new dictionary replaces the old one only after the whole file is read, so
			// lookups never see a half-built table.
			Kv = dictionary;
		}
	}

	public class SaveAndLoadHelpOni : SaveAndLoadHelp {
		protected override string FileName { get; } = "oni";

		protected override string FromRes { get; } = Properties.Resources.oni;
	}

	public abstract class SaveAndLoadHelp {
		private static readonly Regex Reg = new Regex( "(.*)-@#->(.*)",
			RegexOptions.Compiled );

		private bool _debug;
		private Dictionary<string, string> _tr = new Dictionary<string, string>();
		private readonly HashSet<string> _notfound = new HashSet<string>();

		protected SaveAndLoadHelp() {
			Reload();
			new Thread( DoSaveLoop ) { IsBackground = true }.Start();
		}

		protected abstract string FileName { get; }
		protected abstract string FromRes { get; }

		private void DoSaveLoop() {
			while ( true ) {
				if ( File.Exists( "debug.txt" ) ) {
					_debug = true;
					try {
						Save();
					} catch ( Exception ) {
					}

					try {
						// Errors in Save or Reload are swallowed, so a bad file never stops the
						// loop.
						Reload();
					} catch ( Exception ) {
					}
				} else
					_debug = false;
				Thread.Sleep( 10000 );
			}
		}
		private void Save() {
			string contents = "";
			lock (this._notfound) {
				// 从黑名单类移除已经添加过的内容
				var black = new KeyValueRead(FileName + "_black.txt");
				if ( File.Exists( FileName + "_black.txt" ) )
					black.Reload();
				// Strings listed in the black file are never reported.
				_notfound.ExceptWith( black.Kv.Keys );
				//从没有找到的文本里移除包含所有翻译了的内容
				_notfound.ExceptWith( _tr.Values );
				//导出没有翻译的文本
				contents = string.Join( "-@#->\r\n", _notfound.ToArray() );
			}
			File.WriteAllText( FileName + "_notfound.txt", contents );
		}

		private void Reload() {
			var a = new KeyValueRead( FileName + ".txt" );
			StreamReader reader;
			// The disk file is used only in debug mode. The constructor's first Reload runs before
			// _debug is set, so it always reads the embedded resource.
			if ( File.Exists( FileName + ".txt" ) && _debug ) {
				reader = new StreamReader( FileName + ".txt", System.Text.Encoding.UTF8 );
			} else {
				reader = new StreamReader( new MemoryStream( System.Text.Encoding.UTF8.GetBytes( FromRes ) ) );
			}
			a.Reload( reader );
			_tr = a.Kv;
		}

		public string GetString( string key ) {
			if ( _tr.TryGetValue( key, out var str ) )
				return str;
			AddString( key );
			return key;
		}

		public void AddString( string str ) {
			if ( _debug ) {
				lock ( _notfound ) {
					// Newlines are written back as "\n" so each entry stays on one line and is
					// decoded again by KeyValueRead.
					_notfound.Add( str.Replace( "\n", "\\n" ) );
				}
			}
		}
	}
}
