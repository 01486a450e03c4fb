/*
 * Command-line tool that takes a certificate, a CA certificate and a private key from PEM files
 * and writes them, as quoted string-literal lines, into an existing file between marker comments.
 * Main parses options into static fields and checks that all four paths exist. It then calls
 * TransformCertificate, which rewrites each marked block in turn and saves the file. Certificate
 * blocks are preceded by comment lines describing the certificate. Because the paths are static
 * fields, option parsing must finish before TransformCertificate runs.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Mono.Options;

namespace mw_cert
{
	class Program
	{
		/// <summary>
		/// Incremented once per -v; any value above zero makes FormatCertificateInfo print the
		/// exception it swallows.
		/// </summary>
		static int verbosity;
		/// <summary>
		/// Paths are set only by the option callbacks. An omitted option leaves its path null,
		/// File.Exists then returns false, and Main stops with the matching not-found message.
		/// </summary>
		static String infile_ca;
		static String infile_cert;
		static String infile_pk;
		static String outfile;

		static void Main(string[] args)
		{
			bool show_help = false;

            var p = new OptionSet() {
                { "c|cert=", "the pem file containing the certificate.",
				  v => infile_cert = v },
                { "r|ca=", "the pem file containing the CA certificate.",
				  v => infile_ca = v },
                { "p|pk=", "the pem file containing the private key.",
				  v => infile_pk = v },
                { "o|out=", "the Net_Security file to modify",
                  v => outfile = v },
				{ "v", "increase debug message verbosity",
				  v => { if (v != null) ++verbosity; } },
                { "h|help",  "show this message and exit", 
				  v => show_help = v != null },
            };

			if (args.Length == 0)
			{
				ShowHelp(p);
				return;
			}
			try
			{
				// Only OptionException is caught here, so file read or write errors from
				// TransformCertificate propagate out of Main.
				p.Parse(args);
				if (show_help)
				{
					ShowHelp(p);
					return;
				}
				if (!System.IO.File.Exists(infile_cert))
				{
					Console.WriteLine("Certificate File not found: {0}", infile_cert);
					return;
				}
				if (!System.IO.File.Exists(infile_ca))
				{
					Console.WriteLine("CA Certificate File not found: {0}", infile_ca);
					return;
				}
				if (!System.IO.File.Exists(infile_pk))
				{
					Console.WriteLine("Private Key File not found: {0}", infile_pk);
					return;
				}
				if (!System.IO.File.Exists(outfile))
				{
					Console.WriteLine("Output File not found: {0}", outfile);
					return;
				}
				TransformCertificate();
			}
			catch (OptionException e)
			{
				Console.WriteLine("Exception {0}", e);
				return;
			}

		}

		static void ShowHelp(OptionSet p)
		{
			Console.WriteLine("Usage: pem2mw [OPTIONS]");
			Console.WriteLine("Make a certificate for Brivalia Middleware SSL HTTP Server.");
			Console.WriteLine();
			Console.WriteLine("Options:");
			p.WriteOptionDescriptions(Console.Out);
		}
		/// <summary>
		/// Returns the base64-decoded bytes between the first BEGIN/END pair for the label. It
		/// returns null when the header is absent. For "CERTIFICATE" it searches for "-----BEGIN
		/// CERTIFICATE-----"; line breaks inside the body are whitespace, which the decoder skips.
		/// </summary>
		static byte[] GetBytesFromPEM(string pemString, string section)
		{
			var header = String.Format("-----BEGIN {0}-----", section);
			var footer = String.Format("-----END {0}-----", section);
		   


			var start = pemString.IndexOf(header, StringComparison.Ordinal);
			if (start < 0)
				return null;
			start += header.Length;
			// A missing footer makes IndexOf return -1, so the length goes negative and null is
			// returned.
			var length = pemString.IndexOf(footer, start, StringComparison.Ordinal) - start;

			if (start < 0 || length < 0)
				return null;

			return Convert.FromBase64String(pemString.Substring(start, length));
		}
		static string FormatCertificateInfo(string pem)
		{
			try
			{
				var certBytes = GetBytesFromPEM(pem, "CERTIFICATE");
				// A PEM with no CERTIFICATE section yields null bytes, so the constructor throws
				// and the catch below supplies blank fields.
				var certificate = new X509Certificate2(certBytes, string.Empty, X509KeyStorageFlags.MachineKeySet);
				return "// Issuer:      :" + certificate.Issuer + "\n" +
					"// Subject:     :" + certificate.Subject + "\n" +
					"// Valid From:  :" + certificate.NotBefore + "\n" +
					"// Valid To:    :" + certificate.NotAfter + "\n" +
					"// Serial No:   :" + certificate.SerialNumber + "\n" +
					"// Signature    :" + certificate.SignatureAlgorithm.FriendlyName + "\n" +
					"// Key Size:    :" + certificate.PublicKey.Key.KeySize + "\n" +
					"// Key Exchange :" + certificate.PublicKey.Key.KeyExchangeAlgorithm + "\n";
			}
			catch (Exception e)
			{
				// Keeps the same eight labels with empty values, so the generated block keeps its
				// shape even when parsing fails.
				var answer = "// Subject:     :\n" +
					"// Valid From:  :\n" +
					"// Issuer:      :\n" +
					"// Valid To:    :\n" +
					"// Serial No:   :\n" +
					"// Signature    :\n" +
					"// Key Size:    :\n" +
					"// Key Exchange :\n";
                if (verbosity > 0)
				    Console.WriteLine("\n{0}\n", e);
				return answer;
			}
		}

		/// <summary>
		/// Replaces the key, certificate and CA blocks in that order. Singleline lets .*? span
		/// lines, and the lazy match stops at the first END marker. If a marker pair is absent,
		/// that block is left unchanged.
		/// </summary>
		static void TransformCertificate()
		{
			var ns_server_certs = File.ReadAllText(outfile);

			//
			// Write Server Key
			//
			var ns_server_key = File.ReadAllText(infile_pk);
			ns_server_key = PEM_to_array(ns_server_key);
			ns_server_certs = Regex.Replace(ns_server_certs,
						"//NS_SERVER_KEY_START.*?//NS_SERVER_KEY_END",
						"//NS_SERVER_KEY_START\n" + ns_server_key + ";\n//NS_SERVER_KEY_END",
						RegexOptions.Singleline);

			//
			// Write Server Cert
			//
			var ns_server_cert = File.ReadAllText(infile_cert);
			// The info must be read from the raw PEM first, because after PEM_to_array the base64
			// text carries quotes and escape sequences and would not decode.
			var ns_server_cert_info = FormatCertificateInfo(ns_server_cert);
			ns_server_cert = PEM_to_array(ns_server_cert);
			ns_server_certs = Regex.Replace(ns_server_certs,
						"//NS_SERVER_CERT_START.*?//NS_SERVER_CERT_END",
						"//NS_SERVER_CERT_START\n" + ns_server_cert_info + ns_server_cert + ";\n//NS_SERVER_CERT_END",
						RegexOptions.Singleline);

			//
			// Write Server CA
			//
			var ns_server_ca = File.ReadAllText(infile_ca);
			var ns_server_ca_info = FormatCertificateInfo(ns_server_ca);
			ns_server_ca = PEM_to_array(ns_server_ca);
			ns_server_certs = Regex.Replace(ns_server_certs,
						"//NS_SERVER_CA_START.*?//NS_SERVER_CA_END",
						"//NS_SERVER_CA_START\n" + ns_server_ca_info + ns_server_ca + ";\n//NS_SERVER_CA_END",
						RegexOptions.Singleline);

			// Overwrites the whole output file with the edited text.
			File.WriteAllText(outfile, ns_server_certs);

		}

		/// <summary>
		/// Turns each input line into a quoted literal ending in an escaped CRLF, followed by a
		/// real newline. For example, the line abc becomes "abc\r\n". Empty input returns null.
		/// </summary>
		static String PEM_to_array(string instr)
		{
			string s;
			string pem_raw = null;

			var file = new StringReader(instr);
			while ((s = file.ReadLine()) != null)
			{
				pem_raw = pem_raw + '"' + s + "\\r\\n\"\n";
			}


			return pem_raw;
		}

		/// <summary>
		/// Copies the file line by line, replacing every occurrence of searchTerm. WriteLine writes
		/// the platform's line ending, whatever the input used.
		/// </summary>
		static void ReplaceTextInFile(string originalFile, string outputFile, string searchTerm, string replaceTerm)
		{
			string s;
			using (StreamReader reader = new StreamReader(File.OpenRead(originalFile)))
			{
				using (StreamWriter writer = File.CreateText(outputFile))
				{
					while ((s = reader.ReadLine()) != null)
					{
						writer.WriteLine(s.Replace(searchTerm, replaceTerm));
					}
					writer.Close();
				}
			}
		}
	}
}
