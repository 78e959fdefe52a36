using System;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections;
using System.Reflection;

namespace NorteTo.Web{
	internal class JscObject{
		private string sKey;
		private string sValue;
		
		public JscObject(string key, string value){
			sKey = key;
			sValue = value;
		}
		
		public string Key
		{
			get{return sKey; }
		}
		
		public string Value
		{
			get{return sValue; }
		}
	}

	internal class JSC
	{	
		private static void DisplayUsage(){
			Assembly asm = Assembly.GetExecutingAssembly();
			AssemblyName asm_name = asm.GetName();
			
			Console.WriteLine("");
			Console.Write("JSC (JavaScript Compressor) Version ");
			Console.Write(asm_name.Version.Major);
			Console.Write(".");
			Console.Write(asm_name.Version.Minor);
			Console.Write(".");
			Console.WriteLine(asm_name.Version.Revision);
			Console.WriteLine("Jane Doe NorteTo http://www.norteto.example");
			Console.WriteLine("");
			Console.WriteLine("JSC <input-javascript-file> [<output-javascript-file>]");
			Console.WriteLine("\t\tinput-javascript-file:  The location of the JavaScript file to compress.");
			Console.WriteLine("\t\toutput-javascript-file: (Optional)The location of the JavaScript output file.");
			Console.WriteLine("");
			Console.WriteLine("\tExample:");
			Console.WriteLine("\t\tJSC MyJavascriptInputFile.js");
			Console.WriteLine("\t\tJSC MyJavascriptInputFile.js MyJavascriptOutputFile.js");
			Console.WriteLine("");
		}
		
		private static string ReadInputFile(string filename){
			StreamReader reader = null;
			string js = null;
			
			try{
				 reader = File.OpenText(filename);
				 js = reader.ReadToEnd();
				 reader.Close();
			}
			catch(Exception ex){
				Console.WriteLine("Exception in JSC at ReadInputFile : " + ex.Message);
				Environment.Exit(1);
			}
			
			return js;
		}
		
		private static string CompressJavaScript(string js){
			try{
				string stamp = DateTime.Now.ToFileTime().ToString();
				try{
					string lineSeparatorChars = "\n\r ";
					
					// Inserts a semicolon after a named function block that ends a statement, so
					// removing line breaks later cannot join it to the next statement. The loop
					// restarts from n+8, which skips past "function"; an inserted ';' shifts later
					// text by one and the next search still finds it.
					for(int n=js.IndexOf("function"); n>=0; n=js.IndexOf("function",n+8))
					{
						// A keyword at the very start of the file counts as preceded by a line
						// separator.
						char c = n > 0 ? js[n-1] : '\n';
						if(lineSeparatorChars.IndexOf(c) >= 0)
						{
							int p = n+8;
							c=js[p];
							while(lineSeparatorChars.IndexOf(c) >= 0 ||
							 char.IsLetterOrDigit(c) ||
							 c=='_')
							{
								c=js[p++];
							}
							
							if(c=='('){
								p=js.IndexOf("{",p);
								
								bool found = false;
								int bc = 0;

								// Counts braces from the first '{' after the parameter list until
								// the depth returns to zero. Braces inside strings or comments are
								// counted too, because this pass runs before those are removed.
								while(!found){
									c=js[p++];
									if(c=='{'){ bc++; }
									if(c=='}'){ bc--; }
									if(bc==0) found=true;
								}

								// The end of the text reads as ';': nothing follows the block.
								c = p < js.Length ? js[p++] : ';';
								while(lineSeparatorChars.IndexOf(c) >= 0){
									c = p < js.Length ? js[p++] : ';';
								}

								// Inserts only when the block is not already followed by what continues
								// the statement: ';', ',', ']', '}', '.', '(', ':'
								// or ')'. For example "function f(){}\nx=1" becomes "function
								// f(){};\nx=1".
								if(";,)]}.(:".IndexOf(c) < 0){
									js = js.Insert(p-1, ";");
								}
							}
						}
					}
				}
				catch(Exception ex){
					Console.WriteLine("Exception in JSC at CompressJavaScript : " + ex.Message);
					Environment.Exit(1);
				}

				Regex regex = new Regex("(?<=^[^\"\\n]*(\"[^\"\\n]*\"[^\"\\n]*)*)\"[^\"\\n]*//[^\"\\n]*\"",RegexOptions.Multiline);
				Match match = regex.Match(js);
				ArrayList stringList = new ArrayList();
				int index = 0;
				while(match.Success){
					for(int i = 0; i < match.Groups.Count && i < 1; i++){
						Group group = match.Groups[i];
						string value = "";
							
						for(int ii = 0; ii < group.Captures.Count; ii++){
							Capture capture = group.Captures[ii];
							value += capture.Value;
						}
							
						// The file-time stamp makes placeholder keys unlikely to already appear in
						// the script. Every placeholder in this method uses that same stamp.
						string key = "{JSC-string-" + stamp + ":" + (index++) + "}";
							
						js = js.Replace(value, key);
						stringList.Add(new JscObject(key, value));
					}
						
					match = match.NextMatch();
				}

				// Line comments are removed before block comments. String literals and block
				// comments met first are kept whole, so a "//" inside them stays.
				regex = new Regex("(\"(\\\\.|[^\"\\\\\\n])*\"|'(\\\\.|[^'\\\\\\n])*'|/\\*[\\s\\S]*?\\*/)|//.*");
				js = regex.Replace(js, "$1");
				regex = new Regex("/\\*.*?\\*/",RegexOptions.Singleline);
				js = regex.Replace(js, "");
					
				// Masked strings are restored before the full quote scan, which must see their
				// real text.
				for(int i = 0; i < stringList.Count; i++){
					JscObject jo = (JscObject)stringList[i];
					js = js.Replace(jo.Key, jo.Value);
				}

				int literalIndex = 0;
				ArrayList literalList = new ArrayList();
				// Records every double-quoted literal, including its quotes, up to the next quote
				// not preceded by a backslash. An unterminated quote runs to the end of the input.
				// Single-quoted literals are then recorded with the same counter, so keys from
				// both scans never collide. Each scan steps over literals of the other kind.
				for(int i = 0; i < js.Length; i++){
					if(js[i] == '\"'){
						int beginIndex = i;
						while(++i < js.Length){
							if(js[i] == '\"' && js[i-1] != '\\'){
								break;
							}
						}
						string value = js.Substring(beginIndex, Math.Min(++i, js.Length)-beginIndex);
						string key = "{JSC-string-" + stamp + ":" + (literalIndex++) + "}";
						literalList.Add(new JscObject(key, value));
					}
					else if(js[i] == '\''){
						while(++i < js.Length && (js[i] != '\'' || js[i-1] == '\\')){}
					}
				}
				for(int ii = 0; ii < js.Length; ii++){
					if(js[ii] == '\''){
						int beginIndex = ii;
						while(++ii < js.Length){
							if(js[ii] == '\'' && js[ii-1] != '\\'){
								break;
							}
						}
						string value = js.Substring(beginIndex, Math.Min(++ii, js.Length)-beginIndex);
						string key = "{JSC-string-" + stamp + ":" + (literalIndex++) + "}";
						literalList.Add(new JscObject(key, value));
					}
					else if(js[ii] == '\"'){
						while(++ii < js.Length && (js[ii] != '\"' || js[ii-1] == '\\')){}
					}
				}
				// Strings are masked so that whitespace removal and keyword placeholders never
				// touch their contents.
				foreach(JscObject jo in literalList){
					js = js.Replace(jo.Value, jo.Key);
				}
				
				Hashtable regexHashtable = new Hashtable();			
				// Masks regex literals that end with optional flags and a semicolon, so the
				// whitespace pass keeps their spaces.
				regex = new Regex("/(.)[^/]+/[gim]{0,3}(\\s)*;");
				match = regex.Match(js);
				index = 0;
				while(match.Success){
					for(int i = 0; i < match.Groups.Count && i < 1; i++){
						Group group = match.Groups[i];
						string value = "";
						
						for(int ii = 0; ii < group.Captures.Count; ii++){
							Capture capture = group.Captures[ii];
							value += capture.Value;
						}
						
						string key = "{JSC-regex-" + stamp + ":" + (index++) + "}";
						
						js = js.Replace(value, key);
						regexHashtable.Add(key, value);
					}
					
					match = match.NextMatch();
				}

				// Each keyword and its following whitespace character are replaced by a
				// placeholder, and the placeholder is later expanded to the keyword plus one
				// space, even where no word follows, as in "function (". The whitespace pass
				// keeps a space between a word and a placeholder. "\b" limits each to a word.
				string newFix = "{JSC-new-" + stamp + "}"; // fixes "new (" situation
				regex = new Regex("\\bnew(\\t|\\r|\\n|\\s){1}");
				js = regex.Replace(js, newFix);

				string functionFix = "{JSC-function-" + stamp + "}"; // fixes "function (" situation
				regex = new Regex("\\bfunction(\\t|\\r|\\n|\\s){1}");
				js = regex.Replace(js, functionFix);

				string varFix = "{JSC-var-" + stamp + "}"; // fixes "var" situation
				regex = new Regex("\\bvar(\\t|\\r|\\n|\\s){1}");
				js = regex.Replace(js, varFix);

				string returnFix = "{JSC-return-" + stamp + "}"; // fixes "return" situation
				regex = new Regex("\\breturn(\\t|\\r|\\n|\\s){1}");
				js = regex.Replace(js, returnFix);
				
				string typeofFix = "{JSC-typeof-" + stamp + "}"; // fixes "typeof" situation
				regex = new Regex("\\btypeof(\\t|\\r|\\n|\\s){1}");
				js = regex.Replace(js, typeofFix);
				
				string inFix = "{JSC-in-" + stamp + "}"; // fixes "in" situation
				// "\b" limits this to a standalone "in" followed by a space. It is restored with a
				// space on both sides.
				regex = new Regex("\\bin ");
				js = regex.Replace(js, inFix);
				
				string elseIfFix = "{JSC-elseif-" + stamp + "}"; // fixes "else if" situation
				regex = new Regex("(\\s|\\n|\\r)?else(\\s|\\r|\\n)+if");
				js = regex.Replace(js, elseIfFix);
				
				// From this point on only one space is left where two words meet. The placeholders
				// restore the spaces keywords need.
				regex = new Regex("(?<![\\w$])\\s+|(?>\\s+)(?![\\w$]|\\{JSC-(new|function|var|return|typeof)-)");
				js = regex.Replace(js, "");
				regex = new Regex("\\s",RegexOptions.IgnoreCase);
				js = regex.Replace(js, " ");
				
				regex = new Regex(newFix);
				js = regex.Replace(js, "new ");
				regex = new Regex(functionFix);
				js = regex.Replace(js, "function ");
				regex = new Regex(varFix);
				js = regex.Replace(js, "var ");
				regex = new Regex(returnFix);
				js = regex.Replace(js, "return ");
				regex = new Regex(typeofFix);
				js = regex.Replace(js, "typeof ");
				regex = new Regex(inFix);
				js = regex.Replace(js, " in ");
				regex = new Regex(elseIfFix);
				js = regex.Replace(js, "else if");
				
				// Regex literals are restored before strings. Regex keys were created while
				// strings were still masked, so a regex value may contain string keys, which the
				// following loop then expands.
				foreach(DictionaryEntry de in regexHashtable){	
					js = js.Replace(de.Key as string, de.Value as string);
				}
				
				foreach(JscObject jo in literalList){
					js = js.Replace(jo.Key, jo.Value);
				}
			}
			catch(Exception ex){
				Console.Write("Exception in JSC at CompressJavaScript : " + ex.Message);
				Environment.Exit(1);
			}
			
			return js;
		}
		
		private static void WriteOutputFile(string filename, string output){
			try{
				TextWriter writer = new StreamWriter(filename);
				writer.Write(GetProductInfo());
				writer.Write(output);
				writer.Close();
			}
			catch(Exception ex){
				Console.Write("Exception in JSC at WriteOutputFile : " + ex.Message);
				Environment.Exit(1);
			}
		}
		
		private static string GetProductInfo(){
			Assembly asm = Assembly.GetExecutingAssembly();
			AssemblyName asm_name = asm.GetName();
			
			StringBuilder sb = new StringBuilder();
			sb.Append("/*Compressed by JSC Version ");
			sb.Append(asm_name.Version.Major);
			sb.Append(".");
			sb.Append(asm_name.Version.Minor);
			sb.Append(".");
			sb.Append(asm_name.Version.Revision);
			sb.Append(Environment.NewLine);
			sb.Append("NorteTo http://www.norteto.example*/");
			sb.Append(Environment.NewLine);
			sb.Append(Environment.NewLine);
			
			return sb.ToString();
		}
		
		[STAThread]
		private static void Main(string[] args){
			if(args.Length < 1 || args.Length > 2){
				DisplayUsage();
				
				return;
			}
			
			string inputFilename = args[0];
			string outputFilename = null;
			
			if(args.Length > 1){
				outputFilename = args[1];
			}
			else{
				outputFilename = "jsc-compressed-" + DateTime.Now.ToString("MM-dd-yyyy") + ".js";
			}

			string js = ReadInputFile(inputFilename);
			string output = CompressJavaScript(js);
			WriteOutputFile(outputFilename, output);
		}
	}
}
