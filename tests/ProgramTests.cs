/*
 * Tests the pem2mw tool end to end by running its built dll as a separate dotnet process inside a
 * fresh temporary directory. The constructor creates a CA certificate, a leaf certificate signed
 * by it, and the leaf's private key as PEM files. It also copies the stub Net_Security.c as the
 * target, and Dispose deletes the whole directory. Each test runs the tool, then checks the
 * rewritten file's marked blocks, the text outside them and the tool's standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Xunit;

namespace mw_cert.Tests
{
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// Eight header lines expected when certificate details cannot be read: each label is
		/// followed by its colon and nothing else.
		/// </summary>
		const string Fallback = "// Subject:     :\n// Valid From:  :\n// Issuer:      :\n// Valid To:    :\n" +
			"// Serial No:   :\n// Signature    :\n// Key Size:    :\n// Key Exchange :\n";

		readonly string dir = Directory.CreateTempSubdirectory("pem2mw").FullName;
		readonly string stub = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Net_Security.c"));
		string Cert => Path.Combine(dir, "cert.pem");
		string Ca => Path.Combine(dir, "ca.pem");
		string Key => Path.Combine(dir, "key.pem");
		string Out => Path.Combine(dir, "Net_Security.c");
		/// <summary>
		/// A new array is built on every access, so a test can overwrite an entry freely; the path
		/// values sit at indexes 1, 3, 5 and 7.
		/// </summary>
		string[] AllInputs => new[] { "-c", Cert, "-r", Ca, "-p", Key, "-o", Out };

		public ProgramTests()
		{
			using var caKey = RSA.Create(2048);
			var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			// Marks the CA as a certificate authority, which request.Create requires of the issuer
			// it is given.
			caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
			using var ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
			using var key = RSA.Create(2048);
			var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			// The leaf's validity lies within the CA's, and its serial number is the bytes 1, 2,
			// 3.
			using var cert = request.Create(ca, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(10), new byte[] { 1, 2, 3 });
			File.WriteAllText(Ca, ca.ExportCertificatePem() + "\n");
			File.WriteAllText(Cert, cert.ExportCertificatePem() + "\n");
			File.WriteAllText(Key, key.ExportPkcs8PrivateKeyPem() + "\n");
			File.WriteAllText(Out, stub);
		}

		public void Dispose() => Directory.Delete(dir, true);

		static string Run(params string[] args)
		{
			var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "pem2mw.dll"));
			foreach (var arg in args)
				start.ArgumentList.Add(arg);
			// Standard output is read to the end before WaitForExit, so a full pipe cannot stall
			// the child; standard error is not captured.
			using var process = Process.Start(start);
			var output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output;
		}

		/// <summary>
		/// Returns the text between the first _START line and its _END marker for the name, or an
		/// empty string when the markers are absent.
		/// </summary>
		static string Block(string text, string name) =>
			Regex.Match(text, "//NS_SERVER_" + name + "_START\n(.*?)//NS_SERVER_" + name + "_END", RegexOptions.Singleline).Groups[1].Value;

		/// <summary>
		/// Empties every block, so "X_START\nabc\n//NS_SERVER_X_END" becomes
		/// "X_START//NS_SERVER_X_END"; comparing stub and result this way proves only block
		/// contents changed.
		/// </summary>
		static string Outside(string text) => Regex.Replace(text, "_START.*?//NS", "_START//NS", RegexOptions.Singleline);

		[Fact]
		public void HelpIsPrintedWithNoArgumentsAndWithH()
		{
			foreach (var args in new[] { new string[0], new[] { "-h" } })
			{
				var output = Run(args);
				Assert.Contains("Usage: pem2mw [OPTIONS]", output);
				Assert.Contains("-o, --out=VALUE", output);
				Assert.Contains("show this message and exit", output);
			}
		}

		[Fact]
		public void RewriteReplacesAllThreeBlocks()
		{
			Run(AllInputs);
			var result = File.ReadAllText(Out);

			// Each key line should become a C string literal ending in an escaped CRLF, and the
			// block should close with ";".
			var keyLiterals = string.Concat(File.ReadAllLines(Key).Select(line => "\"" + line + "\\r\\n\"\n"));
			Assert.Equal(keyLiterals + ";\n", Block(result, "KEY"));
			Assert.StartsWith("// Issuer:      :CN=Test CA\n// Subject:     :CN=localhost\n", Block(result, "CERT"));
			Assert.StartsWith("// Issuer:      :CN=Test CA\n// Subject:     :CN=Test CA\n", Block(result, "CA"));
			foreach (var name in new[] { "CERT", "CA" })
			{
				var lines = Block(result, name).Split('\n');
				Assert.All(lines.Take(8), line => Assert.StartsWith("// ", line));
				// After the eight comment lines, the ninth line must open the PEM body.
				Assert.Equal("\"-----BEGIN CERTIFICATE-----\\r\\n\"", lines[8]);
			}
			Assert.Equal(Outside(stub), Outside(result));
		}

		[Fact]
		public void MissingInputIsNamedAndNothingIsWritten()
		{
			var cases = new[] { ("Certificate File", 1), ("CA Certificate File", 3), ("Private Key File", 5), ("Output File", 7) };
			foreach (var (label, index) in cases)
			{
				var args = AllInputs;
				// Even when the missing path is the output file, Out must still hold the untouched
				// stub.
				args[index] = Path.Combine(dir, "missing.pem");
				var output = Run(args);
				Assert.Contains(label + " not found: " + args[index], output);
				Assert.Equal(stub, File.ReadAllText(Out));
			}
		}

		[Fact]
		public void CertificateWithoutEndLineGetsFallbackInfo()
		{
			// Dropping the END line makes the certificate unreadable, so its header falls back
			// while the CA block is still filled normally.
			File.WriteAllLines(Cert, File.ReadAllLines(Cert).Where(line => !line.StartsWith("-----END")));
			var output = Run(AllInputs.Append("-v").ToArray());
			var result = File.ReadAllText(Out);

			Assert.StartsWith(Fallback + "\"-----BEGIN CERTIFICATE-----", Block(result, "CERT"));
			Assert.StartsWith("// Issuer:      :CN=Test CA\n", Block(result, "CA"));
			Assert.Contains("Exception", output);
		}

		[Fact]
		public void OptionWithoutValueIsReported()
		{
			// A trailing -c with no value must produce exception text and leave the output file
			// unchanged.
			var output = Run("-r", Ca, "-p", Key, "-o", Out, "-c");
			Assert.Contains("Exception", output);
			Assert.Equal(stub, File.ReadAllText(Out));
		}
	}
}
