/*
 * Runs the JSC compressor as a separate `dotnet` process in a fresh temporary folder for each
 * test, then checks what it prints, its exit code and the files it writes. `Run` writes the input
 * to in.js and starts the program there. `Compress` builds on `Run`: it expects exit code 0 and
 * strips the fixed header from out.js, leaving only the compressed body to compare. The tests
 * cover the usage text, named and default output files, cases where the script's meaning must
 * survive compression, and read and write failures reported with exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NorteTo.Web.Tests{
	/// <summary>
	/// xUnit creates a new instance for each test and calls `Dispose` after it, so every test gets
	/// its own `dir` and leaves nothing behind.
	/// </summary>
	public class JSCTests : IDisposable
	{
		/// <summary>
		/// Every output file must begin with exactly this text; `Compress` checks for it and cuts
		/// it off.
		/// </summary>
		private const string Header = "/*Compressed by JSC Version 1.0.0\nNorteTo http://www.norteto.example*/\n\n";

		/// <summary>
		/// Mixes line and block comments, a string and a regex literal with spaces inside them, and
		/// the keywords typeof, else if, in and new.
		/// </summary>
		private const string Input = "// adds two numbers\nfunction add(a, b)\n{\n    var sum = a + b; /* the sum */\n    return sum;\n}\n"
			+ "var url = \"http://example.com/a b\";\nvar re = /a b+/g;\n"
			+ "if (typeof url == \"string\") { x = new Date(); } else if (url in y) { x = null; }\nvar n = add(2, 3);\n";

		/// <summary>
		/// The expected compressed form of `Input`: comments and newlines are gone, spaces are
		/// dropped except between words, and a ';' follows the closing brace of the function.
		/// Spaces inside the string and the regex stay.
		/// </summary>
		private const string Body = "function add(a,b){var sum=a+b;return sum;};var url=\"http://example.com/a b\";var re=/a b+/g;"
			+ "if(typeof url==\"string\"){x=new Date();}else if(url in y){x=null;}var n=add(2,3);";

		// Each test's temporary working folder, deleted when the test ends.
		private readonly string dir = Path.Combine(Path.GetTempPath(), "jsc-" + Guid.NewGuid().ToString("N"));

		public void Dispose(){
			// The recursive delete also removes in.js and any output files.
			if(Directory.Exists(dir)){ Directory.Delete(dir, true); }
		}

		// Runs "dotnet JSC.dll <args>" in the test's temporary folder, as a user would, with in.js
		// holding the given input.
		private (string stdout, int exitCode) Run(string input, params string[] args){
			// Creating a folder that already exists does nothing, so one test can call `Run`
			// several times.
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "in.js"), input);

			ProcessStartInfo info = new ProcessStartInfo("dotnet");
			// `ArgumentList` passes each argument as it stands, so a path with spaces stays one
			// argument. JSC.dll is expected beside the test assembly.
			info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "JSC.dll"));
			foreach(string arg in args){ info.ArgumentList.Add(arg); }
			info.WorkingDirectory = dir;
			info.RedirectStandardOutput = true;
			using(Process process = Process.Start(info)){
				// Standard output is read to the end before waiting, so a full pipe cannot block
				// the child process.
				string stdout = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (stdout, process.ExitCode);
			}
		}

		private string Compress(string input){
			var run = Run(input, "in.js", "out.js");
			Assert.Equal(0, run.exitCode);
			string output = File.ReadAllText(Path.Combine(dir, "out.js"));
			Assert.StartsWith(Header, output);
			// For example, an output of `Header` + "var a=1;" returns "var a=1;".
			return output.Substring(Header.Length);
		}

		[Fact]
		public void PrintsUsageForNoArgumentsOrMoreThanTwo(){
			// Covers both no arguments and three arguments; in.js is empty because it is never
			// read.
			foreach(string[] args in new[]{ new string[0], new[]{ "a.js", "b.js", "c.js" } }){
				var run = Run("", args);
				Assert.Equal(0, run.exitCode);
				Assert.Contains("JSC (JavaScript Compressor) Version 1.0.0", run.stdout);
				Assert.Contains("JSC <input-javascript-file> [<output-javascript-file>]", run.stdout);
				Assert.Contains("JSC MyJavascriptInputFile.js MyJavascriptOutputFile.js", run.stdout);
				// The trailing "\n" checks the one-argument example on its own line. Without it,
				// the two-argument example would also contain this text.
				Assert.Contains("JSC MyJavascriptInputFile.js\n", run.stdout);
			}
		}

		[Fact]
		public void WritesNamedOutput(){
			Assert.Equal(Body, Compress(Input));
		}

		// Keywords only as whole words and in lower case; a '}' or ';' before "else if" stays; a
		// script may end with a function block; a quote of the other kind inside a string; no ';'
		// where the statement goes on; "//" inside strings and comments; one space between words.
		[Theory]
		[InlineData("var isNew = true;\nvar myVar = 2;\nfunction f(x) {\n  var fnReturn = x;\n  return fnReturn// the value\n}\nf(1);\n",
			"var isNew=true;var myVar=2;function f(x){var fnReturn=x;return fnReturn};f(1);")]
		[InlineData("if (a) { b = 1; }else if (c) { b = 2; }\nif (a) b = 1;else if (c) b = 2;\n",
			"if(a){b=1;}else if(c){b=2;}if(a)b=1;else if(c)b=2;")]
		[InlineData("var a = 1;\nfunction f(x)\n{\n  return x;\n}", "var a=1;function f(x){return x;}")]
		[InlineData("var a = 1;\nfunction f(x)\n{\n  return x;\n}\n", "var a=1;function f(x){return x;}")]
		[InlineData("var msg = \"Don't panic\";\nalert(msg);\n", "var msg=\"Don't panic\";alert(msg);")]
		[InlineData("var o = {\n  f: function (x) {\n    return x;\n  }\n};\nvar a = [\n  function () {\n  }\n];\nvar g = function () {\n}.bind(this);\n"
			+ "var r = function () {\n  return 1;\n}();\nvar t = c ? function () {\n} : null;\n",
			"var o={f:function (x){return x;}};var a=[function (){}];var g=function (){}.bind(this);var r=function (){return 1;}();var t=c?function (){}:null;")]
		[InlineData("var u = 'http://x.com/a'; // it's\n/*\n * see\n * http://x.com */\nalert(\"hi\"); // say \"bye\"\nvar b = 1;\n",
			"var u='http://x.com/a';alert(\"hi\");var b=1;")]
		[InlineData("var m = \"Don't\";\nvar s = 'say \"hi\" now';\nvar t = 1;\n", "var m=\"Don't\";var s='say \"hi\" now';var t=1;")]
		[InlineData("New = 2;\nif (a)\n  x();\nelse\n  y();\nswitch (x) { case 1: throw new Error(\"e\"); }\ndelete o.p;\nif (o instanceof Date) z();\n",
			"New=2;if(a)x();else y();switch(x){case 1:throw new Error(\"e\");}delete o.p;if(o instanceof Date)z();")]
		public void KeepsWhatTheScriptMeans(string input, string body){
			Assert.Equal(body, Compress(input));
		}

		[Fact]
		public void WritesDefaultOutputNamedForToday(){
			var run = Run(Input, "in.js");
			Assert.Equal(0, run.exitCode);
			// With only an input file, the output lands in the working folder, named from the
			// local date as month-day-year.
			string file = Path.Combine(dir, "jsc-compressed-" + DateTime.Now.ToString("MM-dd-yyyy") + ".js");
			Assert.Equal(Header + Body, File.ReadAllText(file));
		}

		[Fact]
		public void ReportsUnreadableInputAndUnwritableOutput(){
			// missing.js is never created, so reading fails before anything is written.
			var run = Run("", "missing.js", "out.js");
			Assert.Equal(1, run.exitCode);
			Assert.StartsWith("Exception in JSC at ReadInputFile : ", run.stdout);

			// The output folder does not exist, so reading succeeds and the failure is reported at
			// the writing step.
			run = Run("var a = 1;", "in.js", Path.Combine("no-such-folder", "out.js"));
			Assert.Equal(1, run.exitCode);
			Assert.StartsWith("Exception in JSC at WriteOutputFile : ", run.stdout);
		}
	}
}
